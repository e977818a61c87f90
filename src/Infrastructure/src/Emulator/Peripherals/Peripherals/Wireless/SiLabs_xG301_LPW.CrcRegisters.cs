/*
 * Builds the register collection for the CRC block: one 32-bit register at offset 0x8 with a reset
 * value of 0. Three of its fields write through to class fields (crcWidth, crcByteReverse and
 * field_46), so register accesses update them. The remaining flags keep their value only inside
 * the register.
 */
using System.Collections.Generic;
using Pelvito.Migrant;
using Pelvito.Renode.Core;
using Pelvito.Renode.Debugging;
using Pelvito.Renode.Core.Structure;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Time;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Miscellaneous.Radio;
using Pelvito.Renode.Network;
using Pelvito.Renode.Peripherals.Miscellaneous.SiLabs;

namespace Pelvito.Renode.Peripherals.Wireless {
    public partial class SiLabs_xG301_LPW : IBusPeripheral, IRadio, Pelvito.Renode.Peripherals.Network.INetworkInterface, ISiLabs_ProtocolTimer, ISiLabs_PacketTraceSniffer {
        private DoubleWordRegisterCollection BuildCyclicRedundancyCheckRegistersCollection() {
            var registersMap = new Dictionary<long, DoubleWordRegister>();
            // Bits 2-3 form a two-bit enum in crcWidth, bit 6 sets crcByteReverse, and bits 8-11
            // give field_46 a value from 0 to 15. Bits 4 and 13-31 are reserved. For example,
            // writing 0x40 sets crcByteReverse to true and leaves crcWidth at its zero value.
            registersMap.Add(0x8, new DoubleWordRegister(this, 0x0)
                .WithFlag(0, FieldMode.Read | FieldMode.Write, name: "REG_B_3_FIELD_1")
                .WithFlag(1, FieldMode.Read | FieldMode.Write, name: "REG_B_3_FIELD_2")
                .WithEnumField(2, 2, out crcWidth, FieldMode.Read | FieldMode.Write, name: "REG_B_3_FIELD_3")
                .WithReservedBits(4, 1)
                .WithFlag(5, FieldMode.Read | FieldMode.Write, name: "REG_B_3_FIELD_4")
                .WithFlag(6, out crcByteReverse, FieldMode.Read | FieldMode.Write, name: "REG_B_3_FIELD_5")
                .WithFlag(7, FieldMode.Read | FieldMode.Write, name: "REG_B_3_FIELD_6")
                .WithValueField(8, 4, out field_46, FieldMode.Read | FieldMode.Write, name: "REG_B_3_FIELD_7")
                .WithFlag(12, FieldMode.Read | FieldMode.Write, name: "REG_B_3_FIELD_8")
                .WithReservedBits(13, 19)
            );
            // The collection dispatches accesses by offset, so 0x8 is the only offset it handles.
            return new DoubleWordRegisterCollection(this, registersMap);
        }
    }
}
