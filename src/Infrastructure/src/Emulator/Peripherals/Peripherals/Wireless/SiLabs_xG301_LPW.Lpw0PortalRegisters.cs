/*
 * Builds the register map for the LPW0 portal block of the SiLabs_xG301_LPW radio model as one
 * DoubleWordRegisterCollection. Most fields are bound to state in the rest of the partial class.
 * The power-up request and acknowledge flags read from and write to the LPW0PORTAL_PowerUpRequest
 * and LPW0PORTAL_PowerUpAck members. Eight 32-bit value registers hand their fields to
 * LPW0PORTAL_ValueFields. Two 32-bit flag registers fill lpw0PortalInterruptFlags and
 * lpw0PortalInterruptEnables, and a write to either one ends in UpdateInterrupts.
 */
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
        /// <summary>
        /// Call this only after LPW0PORTAL_ValueFields holds at least 8 slots and both interrupt
        /// arrays hold at least 32. Each `out array[i]` argument stores the created field into an
        /// existing element. A null array throws NullReferenceException and a shorter one throws
        /// IndexOutOfRangeException while the map is being built. Once this returns, the arrays
        /// share their field objects with the registers. Code elsewhere in the class reads and sets
        /// those objects to see and change register contents.
        /// </summary>
        private DoubleWordRegisterCollection BuildLpw0PortalRegistersCollection()
        {
            // Each key is the LPW0PORTAL_Registers enum value cast to long, which the collection
            // uses as the register's offset. The collection initializer adds entries with
            // Dictionary.Add, so two entries with the same enum value would throw
            // ArgumentException here rather than one silently replacing the other. The power-up
            // request register keeps only bit 0, and bits 1 to 31 are reserved. Reads call the
            // LPW0PORTAL_PowerUpRequest getter and writes pass the bit to its setter, so any side
            // effect of a request lives in that member, not in the register. The acknowledge
            // register below is read-only and has no write callback, so software only observes
            // LPW0PORTAL_PowerUpAck through it and cannot set it. Value0 to Value7 are plain
            // 32-bit read/write storage, and entry n lands in LPW0PORTAL_ValueFields[n]. For
            // example, a write of 0x12345678 to Value3 is then visible as
            // LPW0PORTAL_ValueFields[3].Value.
            var registersMap = new Dictionary<long, DoubleWordRegister>
            {
                {(long)LPW0PORTAL_Registers.PowerUpRequest, new DoubleWordRegister(this)
                    .WithReservedBits(1, 31)
                    .WithFlag(0, FieldMode.Read | FieldMode.Write, valueProviderCallback: _ => LPW0PORTAL_PowerUpRequest, writeCallback: (_, value) => LPW0PORTAL_PowerUpRequest = value, name: "REG_F_2_FIELD_1")
                },
                {(long)LPW0PORTAL_Registers.PowerUpAck, new DoubleWordRegister(this)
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
                {(long)LPW0PORTAL_Registers.InterruptFlags, new DoubleWordRegister(this)
                    .WithFlag(0, out lpw0PortalInterruptFlags[0], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_1")
                    .WithFlag(1, out lpw0PortalInterruptFlags[1], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_2")
                    .WithFlag(2, out lpw0PortalInterruptFlags[2], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_3")
                    .WithFlag(3, out lpw0PortalInterruptFlags[3], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_4")
                    .WithFlag(4, out lpw0PortalInterruptFlags[4], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_5")
                    .WithFlag(5, out lpw0PortalInterruptFlags[5], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_6")
                    .WithFlag(6, out lpw0PortalInterruptFlags[6], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_7")
                    .WithFlag(7, out lpw0PortalInterruptFlags[7], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_8")
                    .WithFlag(8, out lpw0PortalInterruptFlags[8], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_9")
                    .WithFlag(9, out lpw0PortalInterruptFlags[9], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_10")
                    .WithFlag(10, out lpw0PortalInterruptFlags[10], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_11")
                    .WithFlag(11, out lpw0PortalInterruptFlags[11], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_12")
                    .WithFlag(12, out lpw0PortalInterruptFlags[12], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_13")
                    .WithFlag(13, out lpw0PortalInterruptFlags[13], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_14")
                    .WithFlag(14, out lpw0PortalInterruptFlags[14], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_15")
                    .WithFlag(15, out lpw0PortalInterruptFlags[15], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_16")
                    .WithFlag(16, out lpw0PortalInterruptFlags[16], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_17")
                    .WithFlag(17, out lpw0PortalInterruptFlags[17], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_18")
                    .WithFlag(18, out lpw0PortalInterruptFlags[18], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_19")
                    .WithFlag(19, out lpw0PortalInterruptFlags[19], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_20")
                    .WithFlag(20, out lpw0PortalInterruptFlags[20], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_21")
                    .WithFlag(21, out lpw0PortalInterruptFlags[21], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_22")
                    .WithFlag(22, out lpw0PortalInterruptFlags[22], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_23")
                    .WithFlag(23, out lpw0PortalInterruptFlags[23], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_24")
                    .WithFlag(24, out lpw0PortalInterruptFlags[24], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_25")
                    .WithFlag(25, out lpw0PortalInterruptFlags[25], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_26")
                    .WithFlag(26, out lpw0PortalInterruptFlags[26], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_27")
                    .WithFlag(27, out lpw0PortalInterruptFlags[27], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_28")
                    .WithFlag(28, out lpw0PortalInterruptFlags[28], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_29")
                    .WithFlag(29, out lpw0PortalInterruptFlags[29], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_30")
                    .WithFlag(30, out lpw0PortalInterruptFlags[30], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_31")
                    .WithFlag(31, out lpw0PortalInterruptFlags[31], FieldMode.Read | FieldMode.Write, name: "REG_F_4_FIELD_32")
                    .WithChangeCallback((_,__) => {
                        // The interrupt flags register maps bit n to lpw0PortalInterruptFlags[n]
                        // for n from 0 to 31. All 32 bits are plain read/write, so software clears
                        // a flag by writing 0 to its bit and may also set one by writing 1. After
                        // such a bus write, this callback recomputes the interrupt output from the
                        // new flag values. Code that sets a flag field directly through the array
                        // does not pass through this register write. It therefore needs its own
                        // call to UpdateInterrupts for the output to follow the change.
                        UpdateInterrupts();
                    })
                },
                {(long)LPW0PORTAL_Registers.InterruptEnables, new DoubleWordRegister(this)
                    .WithFlag(0, out lpw0PortalInterruptEnables[0], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_1")
                    .WithFlag(1, out lpw0PortalInterruptEnables[1], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_2")
                    .WithFlag(2, out lpw0PortalInterruptEnables[2], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_3")
                    .WithFlag(3, out lpw0PortalInterruptEnables[3], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_4")
                    .WithFlag(4, out lpw0PortalInterruptEnables[4], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_5")
                    .WithFlag(5, out lpw0PortalInterruptEnables[5], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_6")
                    .WithFlag(6, out lpw0PortalInterruptEnables[6], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_7")
                    .WithFlag(7, out lpw0PortalInterruptEnables[7], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_8")
                    .WithFlag(8, out lpw0PortalInterruptEnables[8], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_9")
                    .WithFlag(9, out lpw0PortalInterruptEnables[9], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_10")
                    .WithFlag(10, out lpw0PortalInterruptEnables[10], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_11")
                    .WithFlag(11, out lpw0PortalInterruptEnables[11], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_12")
                    .WithFlag(12, out lpw0PortalInterruptEnables[12], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_13")
                    .WithFlag(13, out lpw0PortalInterruptEnables[13], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_14")
                    .WithFlag(14, out lpw0PortalInterruptEnables[14], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_15")
                    .WithFlag(15, out lpw0PortalInterruptEnables[15], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_16")
                    .WithFlag(16, out lpw0PortalInterruptEnables[16], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_17")
                    .WithFlag(17, out lpw0PortalInterruptEnables[17], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_18")
                    .WithFlag(18, out lpw0PortalInterruptEnables[18], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_19")
                    .WithFlag(19, out lpw0PortalInterruptEnables[19], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_20")
                    .WithFlag(20, out lpw0PortalInterruptEnables[20], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_21")
                    .WithFlag(21, out lpw0PortalInterruptEnables[21], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_22")
                    .WithFlag(22, out lpw0PortalInterruptEnables[22], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_23")
                    .WithFlag(23, out lpw0PortalInterruptEnables[23], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_24")
                    .WithFlag(24, out lpw0PortalInterruptEnables[24], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_25")
                    .WithFlag(25, out lpw0PortalInterruptEnables[25], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_26")
                    .WithFlag(26, out lpw0PortalInterruptEnables[26], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_27")
                    .WithFlag(27, out lpw0PortalInterruptEnables[27], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_28")
                    .WithFlag(28, out lpw0PortalInterruptEnables[28], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_29")
                    .WithFlag(29, out lpw0PortalInterruptEnables[29], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_30")
                    .WithFlag(30, out lpw0PortalInterruptEnables[30], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_31")
                    .WithFlag(31, out lpw0PortalInterruptEnables[31], FieldMode.Read | FieldMode.Write, name: "REG_F_5_FIELD_32")
                    .WithChangeCallback((_,__) => {
                        // The interrupt enables register mirrors the flags layout, with bit n
                        // mapped to lpw0PortalInterruptEnables[n]. It runs the same
                        // UpdateInterrupts callback, so a change to the enable mask is
                        // re-evaluated just like a change to the pending flags. For example,
                        // suppose flag 5 is already set and software then sets enable bit 5. The
                        // output is recomputed at once rather than waiting for the next change to
                        // the flags.
                        UpdateInterrupts();
                    })
                }
            };
            // The collection is constructed with this peripheral as its owner and with the
            // finished offset map. The caller is responsible for routing LPW0 portal bus accesses
            // into the collection that is returned. Each call builds fresh register objects and
            // rebinds every array element and out field. Calling it twice therefore leaves the
            // arrays pointing at the second set of registers only.
            return new DoubleWordRegisterCollection(this, registersMap);
        }
    }
}
