/*
 * Models the memory-mapped register block a host side uses to talk to the radio model. The block
 * holds a power-up request flag and its acknowledge, eight 32-bit value slots, and a 32-bit
 * interrupt flag register paired with a 32-bit interrupt enable register.
 * BuildHostPortalRegistersCollection wires each field either to class members through callbacks or
 * to shared arrays through out arguments, so the rest of the class works on the same state the bus
 * reads and writes. Writes that change the flag or enable register call UpdateInterrupts, which is
 * how bus accesses reach interrupt handling. The three arrays must exist before the builder runs.
 */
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
        /// <summary>
        /// Builds the registers and returns them as one collection keyed by byte offset; no
        /// register is defined here for offset 0x00 or for offsets from 0x34 upward. The out
        /// arguments store into hostPortalValueFields, hostPortalInterruptFlags and
        /// hostPortalInterruptEnables. Those arrays must already be allocated with at least 8, 32
        /// and 32 elements, or the call throws before any collection is returned. Calling it again
        /// overwrites those array entries with fields of the new registers.
        /// </summary>
        private DoubleWordRegisterCollection BuildHostPortalRegistersCollection()
        {
            // Keys are byte offsets and are listed out of order, with 0x0C and 0x10 last; a
            // Dictionary ignores that order, but a repeated key would make the initializer throw
            // ArgumentException. The value registers sit at 0x14 + 4 × index, so 0x20 is 0x14 + 4
            // × 3, which is hostPortalValueFields[3], and 0x30 is index 7, the last. Value fields
            // have no callbacks: writes are only stored, and other code sees them through the
            // array. In the flag and enable registers, bit n maps to element n of its array, and a
            // write that alters either register calls UpdateInterrupts, whichever bit moved.
            var hostPortalRegistersMap = new Dictionary<long, DoubleWordRegister>
            {
                {0x04, new DoubleWordRegister(this)
                    .WithReservedBits(1, 31)
                    .WithFlag(0, name: "REG_E_2_FIELD_1", mode: FieldMode.Read | FieldMode.Write,
                        writeCallback: (_, value) =>
                        {
                            // Only bit 0 is kept, because bits 1–31 are reserved. Reads go through
                            // the value provider, so they return the member's current value rather
                            // than a latched copy, and a change made to HOSTPORTAL_PowerUpRequest
                            // elsewhere shows up on the next read. The acknowledge at 0x08 is
                            // read-only and comes from HOSTPORTAL_PowerUpAck, so firmware cannot
                            // set it by writing; it moves only when other code changes that
                            // member.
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
                    .WithValueField(0, 32, out hostPortalValueFields[0], name: "REG_E_6_FIELD_1")
                },
                {0x18, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out hostPortalValueFields[1], name: "REG_E_7_FIELD_1")
                },
                {0x1C, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out hostPortalValueFields[2], name: "REG_E_8_FIELD_1")
                },
                {0x20, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out hostPortalValueFields[3], name: "REG_E_9_FIELD_1")
                },
                {0x24, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out hostPortalValueFields[4], name: "REG_E_10_FIELD_1")
                },
                {0x28, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out hostPortalValueFields[5], name: "REG_E_11_FIELD_1")
                },
                {0x2C, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out hostPortalValueFields[6], name: "REG_E_12_FIELD_1")
                },
                {0x30, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out hostPortalValueFields[7], name: "REG_E_13_FIELD_1")
                },
                {0x0C, new DoubleWordRegister(this)
                    .WithFlag(0, out hostPortalInterruptFlags[0], name: "REG_E_4_FIELD_1")
                    .WithFlag(1, out hostPortalInterruptFlags[1], name: "REG_E_4_FIELD_2")
                    .WithFlag(2, out hostPortalInterruptFlags[2], name: "REG_E_4_FIELD_3")
                    .WithFlag(3, out hostPortalInterruptFlags[3], name: "REG_E_4_FIELD_4")
                    .WithFlag(4, out hostPortalInterruptFlags[4], name: "REG_E_4_FIELD_5")
                    .WithFlag(5, out hostPortalInterruptFlags[5], name: "REG_E_4_FIELD_6")
                    .WithFlag(6, out hostPortalInterruptFlags[6], name: "REG_E_4_FIELD_7")
                    .WithFlag(7, out hostPortalInterruptFlags[7], name: "REG_E_4_FIELD_8")
                    .WithFlag(8, out hostPortalInterruptFlags[8], name: "REG_E_4_FIELD_9")
                    .WithFlag(9, out hostPortalInterruptFlags[9], name: "REG_E_4_FIELD_10")
                    .WithFlag(10, out hostPortalInterruptFlags[10], name: "REG_E_4_FIELD_11")
                    .WithFlag(11, out hostPortalInterruptFlags[11], name: "REG_E_4_FIELD_12")
                    .WithFlag(12, out hostPortalInterruptFlags[12], name: "REG_E_4_FIELD_13")
                    .WithFlag(13, out hostPortalInterruptFlags[13], name: "REG_E_4_FIELD_14")
                    .WithFlag(14, out hostPortalInterruptFlags[14], name: "REG_E_4_FIELD_15")
                    .WithFlag(15, out hostPortalInterruptFlags[15], name: "REG_E_4_FIELD_16")
                    .WithFlag(16, out hostPortalInterruptFlags[16], name: "REG_E_4_FIELD_17")
                    .WithFlag(17, out hostPortalInterruptFlags[17], name: "REG_E_4_FIELD_18")
                    .WithFlag(18, out hostPortalInterruptFlags[18], name: "REG_E_4_FIELD_19")
                    .WithFlag(19, out hostPortalInterruptFlags[19], name: "REG_E_4_FIELD_20")
                    .WithFlag(20, out hostPortalInterruptFlags[20], name: "REG_E_4_FIELD_21")
                    .WithFlag(21, out hostPortalInterruptFlags[21], name: "REG_E_4_FIELD_22")
                    .WithFlag(22, out hostPortalInterruptFlags[22], name: "REG_E_4_FIELD_23")
                    .WithFlag(23, out hostPortalInterruptFlags[23], name: "REG_E_4_FIELD_24")
                    .WithFlag(24, out hostPortalInterruptFlags[24], name: "REG_E_4_FIELD_25")
                    .WithFlag(25, out hostPortalInterruptFlags[25], name: "REG_E_4_FIELD_26")
                    .WithFlag(26, out hostPortalInterruptFlags[26], name: "REG_E_4_FIELD_27")
                    .WithFlag(27, out hostPortalInterruptFlags[27], name: "REG_E_4_FIELD_28")
                    .WithFlag(28, out hostPortalInterruptFlags[28], name: "REG_E_4_FIELD_29")
                    .WithFlag(29, out hostPortalInterruptFlags[29], name: "REG_E_4_FIELD_30")
                    .WithFlag(30, out hostPortalInterruptFlags[30], name: "REG_E_4_FIELD_31")
                    .WithFlag(31, out hostPortalInterruptFlags[31], name: "REG_E_4_FIELD_32")
                        .WithChangeCallback((_, __) => UpdateInterrupts())
                },
                {0x10, new DoubleWordRegister(this)
                    .WithFlag(0, out hostPortalInterruptEnables[0], name: "REG_E_5_FIELD_1")
                    .WithFlag(1, out hostPortalInterruptEnables[1], name: "REG_E_5_FIELD_2")
                    .WithFlag(2, out hostPortalInterruptEnables[2], name: "REG_E_5_FIELD_3")
                    .WithFlag(3, out hostPortalInterruptEnables[3], name: "REG_E_5_FIELD_4")
                    .WithFlag(4, out hostPortalInterruptEnables[4], name: "REG_E_5_FIELD_5")
                    .WithFlag(5, out hostPortalInterruptEnables[5], name: "REG_E_5_FIELD_6")
                    .WithFlag(6, out hostPortalInterruptEnables[6], name: "REG_E_5_FIELD_7")
                    .WithFlag(7, out hostPortalInterruptEnables[7], name: "REG_E_5_FIELD_8")
                    .WithFlag(8, out hostPortalInterruptEnables[8], name: "REG_E_5_FIELD_9")
                    .WithFlag(9, out hostPortalInterruptEnables[9], name: "REG_E_5_FIELD_10")
                    .WithFlag(10, out hostPortalInterruptEnables[10], name: "REG_E_5_FIELD_11")
                    .WithFlag(11, out hostPortalInterruptEnables[11], name: "REG_E_5_FIELD_12")
                    .WithFlag(12, out hostPortalInterruptEnables[12], name: "REG_E_5_FIELD_13")
                    .WithFlag(13, out hostPortalInterruptEnables[13], name: "REG_E_5_FIELD_14")
                    .WithFlag(14, out hostPortalInterruptEnables[14], name: "REG_E_5_FIELD_15")
                    .WithFlag(15, out hostPortalInterruptEnables[15], name: "REG_E_5_FIELD_16")
                    .WithFlag(16, out hostPortalInterruptEnables[16], name: "REG_E_5_FIELD_17")
                    .WithFlag(17, out hostPortalInterruptEnables[17], name: "REG_E_5_FIELD_18")
                    .WithFlag(18, out hostPortalInterruptEnables[18], name: "REG_E_5_FIELD_19")
                    .WithFlag(19, out hostPortalInterruptEnables[19], name: "REG_E_5_FIELD_20")
                    .WithFlag(20, out hostPortalInterruptEnables[20], name: "REG_E_5_FIELD_21")
                    .WithFlag(21, out hostPortalInterruptEnables[21], name: "REG_E_5_FIELD_22")
                    .WithFlag(22, out hostPortalInterruptEnables[22], name: "REG_E_5_FIELD_23")
                    .WithFlag(23, out hostPortalInterruptEnables[23], name: "REG_E_5_FIELD_24")
                    .WithFlag(24, out hostPortalInterruptEnables[24], name: "REG_E_5_FIELD_25")
                    .WithFlag(25, out hostPortalInterruptEnables[25], name: "REG_E_5_FIELD_26")
                    .WithFlag(26, out hostPortalInterruptEnables[26], name: "REG_E_5_FIELD_27")
                    .WithFlag(27, out hostPortalInterruptEnables[27], name: "REG_E_5_FIELD_28")
                    .WithFlag(28, out hostPortalInterruptEnables[28], name: "REG_E_5_FIELD_29")
                    .WithFlag(29, out hostPortalInterruptEnables[29], name: "REG_E_5_FIELD_30")
                    .WithFlag(30, out hostPortalInterruptEnables[30], name: "REG_E_5_FIELD_31")
                    .WithFlag(31, out hostPortalInterruptEnables[31], name: "REG_E_5_FIELD_32")
                        .WithChangeCallback((_, __) => UpdateInterrupts())
                },
            };

            // Each call yields a fresh collection, and the field references stored in the arrays
            // above belong to this collection's registers, so state read through the arrays and
            // through the bus stays in step only for the collection last built.
            return new DoubleWordRegisterCollection(this, hostPortalRegistersMap);
        }
    }
}
