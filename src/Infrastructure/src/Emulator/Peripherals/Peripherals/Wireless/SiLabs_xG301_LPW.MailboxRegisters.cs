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
        private DoubleWordRegisterCollection BuildRfMailboxRegistersCollection()
        {
            var registersMap = new Dictionary<long, DoubleWordRegister>()
            {
                {(long)RfMailboxRegisters.RFREME_REG_J_1      , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out rfmailboxJ1[0], name: "REG_J_1_FIELD_1")
                },
                {(long)RfMailboxRegisters.RFREME_REG_J_2      , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out rfmailboxJ1[1], name: "REG_J_2_FIELD_1")
                },
                {(long)RfMailboxRegisters.RFREME_REG_J_3      , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out rfmailboxJ1[2], name: "REG_J_3_FIELD_1")
                },
                {(long)RfMailboxRegisters.RFREME_REG_J_4      , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out rfmailboxJ1[3], name: "REG_J_4_FIELD_1")
                },
                {(long)RfMailboxRegisters.RFREME_REG_J_5      , new DoubleWordRegister(this)
                    .WithFlag       (0, out rfmailboxJ5[0], name: "REG_J_5_FIELD_1")
                    .WithFlag       (1, out rfmailboxJ5[1], name: "REG_J_5_FIELD_2")
                    .WithFlag       (2, out rfmailboxJ5[2], name: "REG_J_5_FIELD_3")
                    .WithFlag       (3, out rfmailboxJ5[3], name: "REG_J_5_FIELD_4")
                    .WithReservedBits(4, 28)
                    .WithChangeCallback((_, __) => UpdateInterrupts())
                },
                {(long)RfMailboxRegisters.RFREME_REG_J_6      , new DoubleWordRegister(this)
                    .WithFlag       (0, out rfmailboxJ6[0], name: "REG_J_6_FIELD_1")
                    .WithFlag       (1, out rfmailboxJ6[1], name: "REG_J_6_FIELD_2")
                    .WithFlag       (2, out rfmailboxJ6[2], name: "REG_J_6_FIELD_3")
                    .WithFlag       (3, out rfmailboxJ6[3], name: "REG_J_6_FIELD_4")
                    .WithReservedBits(4, 28)
                    .WithChangeCallback((_, __) => UpdateInterrupts())
                },
            };

            return new DoubleWordRegisterCollection(this, registersMap);
        }

        private DoubleWordRegisterCollection BuildFswMailboxRegistersCollection()
        {
            var registersMap = new Dictionary<long, DoubleWordRegister>()
            {
                {(long)FsmMailboxRegisters.REG_J_1  , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out fswmailboxJ1[0], name: "REG_J_1_FIELD_1")
                },
                {(long)FsmMailboxRegisters.REG_J_2  , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out fswmailboxJ1[1], name: "REG_J_2_FIELD_1")
                },
                {(long)FsmMailboxRegisters.REG_J_3  , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out fswmailboxJ1[2], name: "REG_J_3_FIELD_1")
                },
                {(long)FsmMailboxRegisters.REG_J_4  , new DoubleWordRegister(this)
                    .WithValueField(0, 32, out fswmailboxJ1[3], name: "REG_J_4_FIELD_1")
                },
                {(long)FsmMailboxRegisters.REG_J_5  , new DoubleWordRegister(this)
                    .WithFlag       (0, out fswmailboxJ5[0], name: "REG_J_5_FIELD_1")
                    .WithFlag       (1, out fswmailboxJ5[1], name: "REG_J_5_FIELD_2")
                    .WithFlag       (2, out fswmailboxJ5[2], name: "REG_J_5_FIELD_3")
                    .WithFlag       (3, out fswmailboxJ5[3], name: "REG_J_5_FIELD_4")
                    .WithReservedBits(4, 28)
                    .WithChangeCallback((_, __) => UpdateInterrupts())
                },
                {(long)FsmMailboxRegisters.REG_J_6  , new DoubleWordRegister(this)
                    .WithFlag       (0, out fswmailboxJ6[0], name: "REG_J_6_FIELD_1")
                    .WithFlag       (1, out fswmailboxJ6[1], name: "REG_J_6_FIELD_2")
                    .WithFlag       (2, out fswmailboxJ6[2], name: "REG_J_6_FIELD_3")
                    .WithFlag       (3, out fswmailboxJ6[3], name: "REG_J_6_FIELD_4")
                    .WithReservedBits(4, 28)
                    .WithChangeCallback((_, __) => UpdateInterrupts())
                },
            };

            return new DoubleWordRegisterCollection(this, registersMap);
        }
    }
}
