/*
 * Builds the register sets for two mailboxes, one in the RF space and one in the FSW space, with
 * the same layout: four 32-bit message words, a four-bit interrupt flag register and a four-bit
 * interrupt enable register. Each field is handed back through `out` into the class's shared
 * arrays, so the rest of the peripheral reads and sets mailbox state through those arrays rather
 * than through the registers. A change to any flag or enable register calls UpdateInterrupts so
 * the interrupt outputs follow the new values.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using ELFSharp.ELF;
using ELFSharp.ELF.Segments;
using ELFSharp.ELF.Sections;
using Pelvito.Renode.Peripherals.UART;
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Extensions;
using Pelvito.Renode.Core.Structure;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Utilities;
using Pelvito.Renode.Time;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.DMA;
using Pelvito.Renode.Peripherals.Network;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Peripherals.Miscellaneous.SiLabs;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW : IBusPeripheral, IRadio, INetworkInterface, ISiLabs_ProtocolTimer, ISiLabs_PacketTraceSniffer
    {
        /// <summary>
        /// Flag i and enable i both sit at bit i, for i from 0 to 3. UpdateInterrupts can therefore
        /// pair `rfMailboxInterruptFlags[i]` with `rfMailboxInterruptEnables[i]` by index.
        /// </summary>
        private DoubleWordRegisterCollection BuildRfMailboxRegistersCollection()
        {
            // The `out` targets are array elements, so `rfMailboxMessages`,
            // `rfMailboxInterruptFlags` and `rfMailboxInterruptEnables` must already be allocated
            // with at least four slots before this runs. Otherwise the language throws a null
            // reference or index error here.
            var registersMap = new Dictionary<long, DoubleWordRegister>()
            {
                {(long)RfMailboxRegisters.Message0      , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out rfMailboxMessages[0], name: "REG_J_1_FIELD_1")
                },
                {(long)RfMailboxRegisters.Message1      , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out rfMailboxMessages[1], name: "REG_J_2_FIELD_1")
                },
                {(long)RfMailboxRegisters.Message2      , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out rfMailboxMessages[2], name: "REG_J_3_FIELD_1")
                },
                {(long)RfMailboxRegisters.Message3      , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out rfMailboxMessages[3], name: "REG_J_4_FIELD_1")
                },
                {(long)RfMailboxRegisters.InterruptFlags      , new DoubleWordRegister(this)
                    .WithFlag       (0, out rfMailboxInterruptFlags[0], name: "REG_J_5_FIELD_1")
                    .WithFlag       (1, out rfMailboxInterruptFlags[1], name: "REG_J_5_FIELD_2")
                    .WithFlag       (2, out rfMailboxInterruptFlags[2], name: "REG_J_5_FIELD_3")
                    .WithFlag       (3, out rfMailboxInterruptFlags[3], name: "REG_J_5_FIELD_4")
                    .WithReservedBits(4, 28)
                    .WithChangeCallback((_, __) => UpdateInterrupts())
                },
                {(long)RfMailboxRegisters.InterruptEnables      , new DoubleWordRegister(this)
                    .WithFlag       (0, out rfMailboxInterruptEnables[0], name: "REG_J_6_FIELD_1")
                    .WithFlag       (1, out rfMailboxInterruptEnables[1], name: "REG_J_6_FIELD_2")
                    .WithFlag       (2, out rfMailboxInterruptEnables[2], name: "REG_J_6_FIELD_3")
                    .WithFlag       (3, out rfMailboxInterruptEnables[3], name: "REG_J_6_FIELD_4")
                    .WithReservedBits(4, 28)
                    .WithChangeCallback((_, __) => UpdateInterrupts())
                },
            };

            // The collection resolves accesses by the offsets in the map. Each offset is the
            // numeric value of an RfMailboxRegisters member. Bits 4 to 31 of the two interrupt
            // registers are declared reserved, so only the low four bits carry state.
            return new DoubleWordRegisterCollection(this, registersMap);
        }

        /// <summary>
        /// Mirrors the RF builder with the same field names and bit positions. The keys come from
        /// FswMailboxRegisters, and the fields go into the separate fsw arrays.
        /// </summary>
        private DoubleWordRegisterCollection BuildFswMailboxRegistersCollection()
        {
            // Separate arrays keep the two mailboxes independent, so setting FSW flag 2 leaves RF
            // flag 2 unchanged. Both sets still feed the same UpdateInterrupts call.
            var registersMap = new Dictionary<long, DoubleWordRegister>()
            {
                {(long)FswMailboxRegisters.Message0  , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out fswMailboxMessages[0], name: "REG_J_1_FIELD_1")
                },
                {(long)FswMailboxRegisters.Message1  , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out fswMailboxMessages[1], name: "REG_J_2_FIELD_1")
                },
                {(long)FswMailboxRegisters.Message2  , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out fswMailboxMessages[2], name: "REG_J_3_FIELD_1")
                },
                {(long)FswMailboxRegisters.Message3  , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out fswMailboxMessages[3], name: "REG_J_4_FIELD_1")
                },
                {(long)FswMailboxRegisters.InterruptFlags  , new DoubleWordRegister(this)
                    .WithFlag       (0, out fswMailboxInterruptFlags[0], name: "REG_J_5_FIELD_1")
                    .WithFlag       (1, out fswMailboxInterruptFlags[1], name: "REG_J_5_FIELD_2")
                    .WithFlag       (2, out fswMailboxInterruptFlags[2], name: "REG_J_5_FIELD_3")
                    .WithFlag       (3, out fswMailboxInterruptFlags[3], name: "REG_J_5_FIELD_4")
                    .WithReservedBits(4, 28)
                    .WithChangeCallback((_, __) => UpdateInterrupts())
                },
                {(long)FswMailboxRegisters.InterruptEnables  , new DoubleWordRegister(this)
                    .WithFlag       (0, out fswMailboxInterruptEnables[0], name: "REG_J_6_FIELD_1")
                    .WithFlag       (1, out fswMailboxInterruptEnables[1], name: "REG_J_6_FIELD_2")
                    .WithFlag       (2, out fswMailboxInterruptEnables[2], name: "REG_J_6_FIELD_3")
                    .WithFlag       (3, out fswMailboxInterruptEnables[3], name: "REG_J_6_FIELD_4")
                    .WithReservedBits(4, 28)
                    .WithChangeCallback((_, __) => UpdateInterrupts())
                },
            };

            // The same allocation rule applies here: `fswMailboxMessages`,
            // `fswMailboxInterruptFlags` and `fswMailboxInterruptEnables` must already exist with
            // four slots when this builder is called.
            return new DoubleWordRegisterCollection(this, registersMap);
        }
    }
}
