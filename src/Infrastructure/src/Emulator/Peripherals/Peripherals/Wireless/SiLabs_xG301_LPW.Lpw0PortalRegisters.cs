using System.Collections.Generic;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.IRQControllers;
using Pelvito.Renode.Peripherals.Timers;
using Pelvito.Renode.Utilities;
using Pelvito.Renode.Core;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Miscellaneous.SiLabs;
using Pelvito.Renode.Peripherals.Network;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Time;
using Pelvito.Migrant;
using Pelvito.Migrant.Hooks;

using static Pelvito.Renode.Core.Machine.MachineStateChangedEventArgs;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW: IBusPeripheral, IRadio, INetworkInterface, ISiLabs_ProtocolTimer, ISiLabs_PacketTraceSniffer
    {
        private DoubleWordRegisterCollection BuildLpw0PortalRegistersCollection()
        {
            var registersMap = new Dictionary<long, DoubleWordRegister>
            {
                {(long)LPW0PORTAL_Registers.Mode0PortalF2, new DoubleWordRegister(this)
                    .WithReservedBits(1, 31)
                    .WithFlag(0, FieldMode.Read | FieldMode.Write, valueProviderCallback: _ => LPW0PORTAL_PowerUpRequest, writeCallback: (_, value) => LPW0PORTAL_PowerUpRequest = value, name: "REG_F_2_FIELD_1")
                },
                {(long)LPW0PORTAL_Registers.Mode0PortalF3, new DoubleWordRegister(this)
                    .WithReservedBits(1, 31)
                    .WithFlag(0, FieldMode.Read, valueProviderCallback: _ => LPW0PORTAL_PowerUpAck, name: "REG_F_3_FIELD_1")
                },
                {(long)LPW0PORTAL_Registers.Value0, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out LPW0PORTAL_ValueFields[0], FieldMode.Read | FieldMode.Write, name: "REG_F_6_FIELD_1")
                },
                {(long)LPW0PORTAL_Registers.Value1, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out LPW0PORTAL_ValueFields[1], FieldMode.Read | FieldMode.Write, name: "REG_F_7_FIELD_1")
                },
                {(long)LPW0PORTAL_Registers.Value2, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out LPW0PORTAL_ValueFields[2], FieldMode.Read | FieldMode.Write, name: "REG_F_8_FIELD_1")
                },
                {(long)LPW0PORTAL_Registers.Value3, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out LPW0PORTAL_ValueFields[3], FieldMode.Read | FieldMode.Write, name: "REG_F_9_FIELD_1")
                },
                {(long)LPW0PORTAL_Registers.Value4, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out LPW0PORTAL_ValueFields[4], FieldMode.Read | FieldMode.Write, name: "REG_F_10_FIELD_1")
                },
                {(long)LPW0PORTAL_Registers.Value5, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out LPW0PORTAL_ValueFields[5], FieldMode.Read | FieldMode.Write, name: "REG_F_11_FIELD_1")
                },
                {(long)LPW0PORTAL_Registers.Value6, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out LPW0PORTAL_ValueFields[6], FieldMode.Read | FieldMode.Write, name: "REG_F_12_FIELD_1")
                },
                {(long)LPW0PORTAL_Registers.Value7, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out LPW0PORTAL_ValueFields[7], FieldMode.Read | FieldMode.Write, name: "REG_F_13_FIELD_1")
                },
                {(long)LPW0PORTAL_Registers.Mode0PortalF4, new DoubleWordRegister(this)
                    .WithFlag(0, out LPW0PORTAL_F4Flags[0], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_1")
                    .WithFlag(1, out LPW0PORTAL_F4Flags[1], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_2")
                    .WithFlag(2, out LPW0PORTAL_F4Flags[2], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_3")
                    .WithFlag(3, out LPW0PORTAL_F4Flags[3], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_4")
                    .WithFlag(4, out LPW0PORTAL_F4Flags[4], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_5")
                    .WithFlag(5, out LPW0PORTAL_F4Flags[5], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_6")
                    .WithFlag(6, out LPW0PORTAL_F4Flags[6], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_7")
                    .WithFlag(7, out LPW0PORTAL_F4Flags[7], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_8")
                    .WithFlag(8, out LPW0PORTAL_F4Flags[8], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_9")
                    .WithFlag(9, out LPW0PORTAL_F4Flags[9], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_10")
                    .WithFlag(10, out LPW0PORTAL_F4Flags[10], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_11")
                    .WithFlag(11, out LPW0PORTAL_F4Flags[11], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_12")
                    .WithFlag(12, out LPW0PORTAL_F4Flags[12], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_13")
                    .WithFlag(13, out LPW0PORTAL_F4Flags[13], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_14")
                    .WithFlag(14, out LPW0PORTAL_F4Flags[14], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_15")
                    .WithFlag(15, out LPW0PORTAL_F4Flags[15], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_16")
                    .WithFlag(16, out LPW0PORTAL_F4Flags[16], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_17")
                    .WithFlag(17, out LPW0PORTAL_F4Flags[17], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_18")
                    .WithFlag(18, out LPW0PORTAL_F4Flags[18], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_19")
                    .WithFlag(19, out LPW0PORTAL_F4Flags[19], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_20")
                    .WithFlag(20, out LPW0PORTAL_F4Flags[20], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_21")
                    .WithFlag(21, out LPW0PORTAL_F4Flags[21], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_22")
                    .WithFlag(22, out LPW0PORTAL_F4Flags[22], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_23")
                    .WithFlag(23, out LPW0PORTAL_F4Flags[23], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_24")
                    .WithFlag(24, out LPW0PORTAL_F4Flags[24], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_25")
                    .WithFlag(25, out LPW0PORTAL_F4Flags[25], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_26")
                    .WithFlag(26, out LPW0PORTAL_F4Flags[26], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_27")
                    .WithFlag(27, out LPW0PORTAL_F4Flags[27], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_28")
                    .WithFlag(28, out LPW0PORTAL_F4Flags[28], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_29")
                    .WithFlag(29, out LPW0PORTAL_F4Flags[29], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_30")
                    .WithFlag(30, out LPW0PORTAL_F4Flags[30], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_31")
                    .WithFlag(31, out LPW0PORTAL_F4Flags[31], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_32")
                    .WithChangeCallback((_,__) => {
                        UpdateInterrupts();
                    })
                },
                {(long)LPW0PORTAL_Registers.Mode0PortalF5, new DoubleWordRegister(this)
                    .WithFlag(0, out LPW0PORTAL_F5Flags[0], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_1")
                    .WithFlag(1, out LPW0PORTAL_F5Flags[1], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_2")
                    .WithFlag(2, out LPW0PORTAL_F5Flags[2], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_3")
                    .WithFlag(3, out LPW0PORTAL_F5Flags[3], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_4")
                    .WithFlag(4, out LPW0PORTAL_F5Flags[4], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_5")
                    .WithFlag(5, out LPW0PORTAL_F5Flags[5], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_6")
                    .WithFlag(6, out LPW0PORTAL_F5Flags[6], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_7")
                    .WithFlag(7, out LPW0PORTAL_F5Flags[7], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_8")
                    .WithFlag(8, out LPW0PORTAL_F5Flags[8], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_9")
                    .WithFlag(9, out LPW0PORTAL_F5Flags[9], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_10")
                    .WithFlag(10, out LPW0PORTAL_F5Flags[10], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_11")
                    .WithFlag(11, out LPW0PORTAL_F5Flags[11], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_12")
                    .WithFlag(12, out LPW0PORTAL_F5Flags[12], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_13")
                    .WithFlag(13, out LPW0PORTAL_F5Flags[13], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_14")
                    .WithFlag(14, out LPW0PORTAL_F5Flags[14], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_15")
                    .WithFlag(15, out LPW0PORTAL_F5Flags[15], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_16")
                    .WithFlag(16, out LPW0PORTAL_F5Flags[16], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_17")
                    .WithFlag(17, out LPW0PORTAL_F5Flags[17], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_18")
                    .WithFlag(18, out LPW0PORTAL_F5Flags[18], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_19")
                    .WithFlag(19, out LPW0PORTAL_F5Flags[19], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_20")
                    .WithFlag(20, out LPW0PORTAL_F5Flags[20], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_21")
                    .WithFlag(21, out LPW0PORTAL_F5Flags[21], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_22")
                    .WithFlag(22, out LPW0PORTAL_F5Flags[22], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_23")
                    .WithFlag(23, out LPW0PORTAL_F5Flags[23], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_24")
                    .WithFlag(24, out LPW0PORTAL_F5Flags[24], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_25")
                    .WithFlag(25, out LPW0PORTAL_F5Flags[25], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_26")
                    .WithFlag(26, out LPW0PORTAL_F5Flags[26], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_27")
                    .WithFlag(27, out LPW0PORTAL_F5Flags[27], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_28")
                    .WithFlag(28, out LPW0PORTAL_F5Flags[28], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_29")
                    .WithFlag(29, out LPW0PORTAL_F5Flags[29], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_30")
                    .WithFlag(30, out LPW0PORTAL_F5Flags[30], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_31")
                    .WithFlag(31, out LPW0PORTAL_F5Flags[31], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_32")
                    .WithChangeCallback((_,__) => {
                        UpdateInterrupts();
                    })
                }
            };
            return new DoubleWordRegisterCollection(this, registersMap);
        }
    }
}
