/*
 * Builds the bus-visible register set for the synthesizer part of the radio peripheral, binding
 * register fields to class fields that the rest of the partial class reads and writes. Four
 * registers at offsets 0x8 to 0x14 hold interrupt-style flag and enable bits, and any change to
 * them re-evaluates interrupts through UpdateInterrupts. A command register at 0x24 turns written
 * 1-bits into calls to the SYNTH_ start, stop, IF enable/disable and calibration methods. A status
 * register at 0x20 reports the IF-enabled flag and whether synthState is Started.
 */
using System.Collections.Generic;
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Utilities;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.Miscellaneous.SiLabs;
using Pelvito.Renode.Utilities.Packets;
using Pelvito.Renode.Network;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW : IBusPeripheral, ISiLabs_ProtocolTimer, ISiLabs_PacketTraceSniffer
    {
        /// <summary>
        /// Creates a fresh collection on each call, so it is expected to be called once and kept;
        /// the out fields are rebound to the newest registers each time it runs.
        /// </summary>
        private DoubleWordRegisterCollection BuildSynthesizerRegistersCollection()
        {
            // Keys are byte offsets within the synthesizer block, so the listing order has no
            // effect. Bit 2 of 0x8/0xc and of 0x10/0x14 pairs calibration-done flags with their
            // enables. Bits in 0x24 are set-only, so writing 0 does nothing and each 1 fires its
            // action on that write. Only 0x38 resets to 1; all others reset to 0.
            var registersMap = new Dictionary<long, DoubleWordRegister>{
				{0x8,new DoubleWordRegister(this, 0x0).WithChangeCallback((_, __) => this.UpdateInterrupts()).WithFlag(0, name:"REG_K_3_FIELD_1").WithFlag(1, name:"REG_K_3_FIELD_2").WithFlag(2,out synthCalibrationDoneFlag, name:"REG_K_3_FIELD_3").WithReservedBits(3,1).WithFlag(4, name:"REG_K_3_FIELD_4").WithFlag(5, name:"REG_K_3_FIELD_5").WithReservedBits(6,3).WithFlag(9, name:"REG_K_3_FIELD_6").WithFlag(10,out field_377, name:"REG_K_3_FIELD_7").WithReservedBits(11,21)},
				{0xc,new DoubleWordRegister(this, 0x0).WithChangeCallback((_, __) => this.UpdateInterrupts()).WithFlag(0, name:"REG_K_4_FIELD_1").WithFlag(1, name:"REG_K_4_FIELD_2").WithFlag(2,out synthCalibrationDoneEnable, name:"REG_K_4_FIELD_3").WithReservedBits(3,1).WithFlag(4, name:"REG_K_4_FIELD_4").WithFlag(5, name:"REG_K_4_FIELD_5").WithReservedBits(6,3).WithFlag(9, name:"REG_K_4_FIELD_6").WithFlag(10,out field_378, name:"REG_K_4_FIELD_7").WithReservedBits(11,21)},
				{0x10,new DoubleWordRegister(this, 0x0).WithChangeCallback((_, __) => this.UpdateInterrupts()).WithFlag(0, name:"REG_K_5_FIELD_1").WithFlag(1, name:"REG_K_5_FIELD_2").WithFlag(2,out synthCalibrationDoneSeqFlag, name:"REG_K_5_FIELD_3").WithReservedBits(3,1).WithFlag(4, name:"REG_K_5_FIELD_4").WithFlag(5, name:"REG_K_5_FIELD_5").WithReservedBits(6,3).WithFlag(9, name:"REG_K_5_FIELD_6").WithFlag(10,out field_385, name:"REG_K_5_FIELD_7").WithReservedBits(11,21)},
				{0x14,new DoubleWordRegister(this, 0x0).WithChangeCallback((_, __) => this.UpdateInterrupts()).WithFlag(0, name:"REG_K_6_FIELD_1").WithFlag(1, name:"REG_K_6_FIELD_2").WithFlag(2,out synthCalibrationDoneSeqEnable, name:"REG_K_6_FIELD_3").WithReservedBits(3,1).WithFlag(4, name:"REG_K_6_FIELD_4").WithFlag(5, name:"REG_K_6_FIELD_5").WithReservedBits(6,3).WithFlag(9, name:"REG_K_6_FIELD_6").WithFlag(10,out field_386, name:"REG_K_6_FIELD_7").WithReservedBits(11,21)},
				{0x24,new DoubleWordRegister(this, 0x0).WithFlag(0,FieldMode.Set, writeCallback:(_, value) => { if(value) this.SYNTH_Start(); }, name:"REG_K_10_FIELD_1").WithFlag(1,FieldMode.Set, writeCallback:(_, value) => { if(value) this.SYNTH_Stop(); }, name:"REG_K_10_FIELD_2").WithFlag(2,FieldMode.Set, writeCallback:(_, value) => { if(value) this.SYNTH_EnableIf(); }, name:"REG_K_10_FIELD_3").WithFlag(3,FieldMode.Set, writeCallback:(_, value) => { if(value) this.SYNTH_DisableIf(); }, name:"REG_K_10_FIELD_4").WithFlag(4,FieldMode.Set, writeCallback:(_, value) => { if(value) this.SYNTH_CalibrationStart(); }, name:"REG_K_10_FIELD_5").WithReservedBits(5,4).WithFlag(9, name:"REG_K_10_FIELD_6").WithFlag(10, name:"REG_K_10_FIELD_7").WithReservedBits(11,21)},
				{0x20,new DoubleWordRegister(this, 0x0).WithFlag(0, name:"REG_K_9_FIELD_1").WithFlag(1,out synthIfEnabled,FieldMode.Read, name:"REG_K_9_FIELD_2").WithFlag(2,FieldMode.Read,valueProviderCallback:(_) => synthState == SYNTH_State.Started, name:"REG_K_9_FIELD_3").WithFlag(3, name:"REG_K_9_FIELD_4").WithValueField(4,13, name:"REG_K_9_FIELD_5").WithReservedBits(17,15)},
				{0x30,new DoubleWordRegister(this, 0x0).WithValueField(0,28,out field_380, name:"REG_K_13_FIELD_1").WithReservedBits(28,4)},
				{0x38,new DoubleWordRegister(this, 0x1).WithEnumField<DoubleWordRegister, Enumeration_AE>(0,9,out field_382, name:"REG_K_15_FIELD_1").WithReservedBits(9,23)},
				{0x40,new DoubleWordRegister(this, 0x0).WithValueField(0,18,out field_379, name:"REG_K_17_FIELD_1").WithReservedBits(18,14)},
			};
            // Wraps the map so bus accesses at these offsets are served by the matching register.
            return new DoubleWordRegisterCollection(this, registersMap);
        }

    }
}
