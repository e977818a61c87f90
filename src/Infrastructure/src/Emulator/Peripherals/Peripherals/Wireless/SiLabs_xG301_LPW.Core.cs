/*
 * Register-level model of a radio built from eleven blocks, each with its own double-word register
 * collection in a 0x4000-byte slot. The offset divided by BlockSize selects the collection, the
 * low 12 bits select the register, and bits 12-13 select a SET, CLR or TGL alias for writes. Every
 * write ends by recomputing all sixteen IRQ lines from each block's flag and enable registers. The
 * constructor creates the lines, runs the protocol timer and radio controller setup, builds the
 * collections in RadioBlock order, then calls Reset. Reset clears the collections first and then
 * each part's plain state.
 */
using System;
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Peripherals.Bus;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW : IDoubleWordPeripheral, IKnownSize
    {
        public SiLabs_xG301_LPW(Machine machine)
        {
            this.machine = machine;

            ProtocolTimerIRQ = new GPIO();
            ProtocolTimerSeqIRQ = new GPIO();
            RadioControllerIRQ = new GPIO();
            RadioControllerSeqIRQ = new GPIO();
            SynthesizerIRQ = new GPIO();
            SynthesizerSeqIRQ = new GPIO();
            FrameControllerIRQ = new GPIO();
            FrameControllerSeqIRQ = new GPIO();
            ModemIRQ = new GPIO();
            ModemSeqIRQ = new GPIO();
            AutomaticGainControlIRQ = new GPIO();
            AutomaticGainControlSeqIRQ = new GPIO();
            HostPortalIRQ = new GPIO();
            Lpw0PortalIRQ = new GPIO();
            RfMailboxIRQ = new GPIO();
            FswMailboxIRQ = new GPIO();

            InitializeProtimer();
            InitializeRac();

            // indexed by RadioBlock
            registersCollections = new DoubleWordRegisterCollection[]
            {
                BuildProtocolTimerRegistersCollection(),
                BuildRadioControllerRegistersCollection(),
                BuildSynthesizerRegistersCollection(),
                BuildCyclicRedundancyCheckRegistersCollection(),
                BuildFrameControllerRegistersCollection(),
                BuildModulatorAndDemodulatorRegistersCollection(),
                BuildAutomaticGainControlRegistersCollection(),
                BuildHostPortalRegistersCollection(),
                BuildLpw0PortalRegistersCollection(),
                BuildRfMailboxRegistersCollection(),
                BuildFswMailboxRegistersCollection(),
            };

            // Called last, because Reset walks registersCollections and then sets register fields.
            Reset();
        }

        public void Reset()
        {
            foreach(var collection in registersCollections)
            {
                collection.Reset();
            }
            synthState = SYNTH_State.Stopped;
            HOSTPORTAL_PowerUpRequest = false;
            LPW0PORTAL_PowerUpRequest = false;

            ResetProtimer();
            ResetRac();
            ResetFrc();
            ResetAgc();

            // Set after the collection reset, so this value replaces the field's reset value.
            field_311.Value = true;
            UpdateInterrupts();
        }

        public uint ReadDoubleWord(long offset)
        {
            // Example: 0x18020 / 0x4000 = 6 (Agc), register 0x020. The bank bits are masked off,
            // so a read in an alias window returns the base register.
            return registersCollections[offset / BlockSize].Read(offset & 0xFFF);
        }

        public void WriteDoubleWord(long offset, uint value)
        {
            var collection = registersCollections[offset / BlockSize];
            var register = offset & 0xFFF;
            // Example: 0x19020 is in block 6 with bank (0x19020 >> 12) & 3 = 1, so it is a SET
            // write to register 0x020.
            var bank = (offset >> 12) & 3;
            // If the register cannot be peeked, the value is written as given, without alias
            // merging.
            if(bank != 0 && collection.TryPeek(register, out var current))
            {
                // SET / CLR / TGL aliases
                value = bank == 1 ? current | value : bank == 2 ? current & ~value : current ^ value;
            }
            collection.Write(register, value);
            // Refreshing after every write lets a write to a flag or enable register raise or drop
            // its line at once.
            UpdateInterrupts();
        }

        /// <summary>
        /// Eleven blocks of 0x4000 span 0x2C000 bytes.
        /// </summary>
        public long Size => 11 * BlockSize;

        public event Action<IRadio, byte[]> FrameSent;

        // dBm reported for frames given to ReceiveFrame and measured on the channel by AGC RSSISTART
        public int RxFrameRssi { get; set; } = -40;
        public int ChannelRssi { get; set; } = -100;

        public GPIO ProtocolTimerIRQ { get; }
        public GPIO ProtocolTimerSeqIRQ { get; }
        public GPIO RadioControllerIRQ { get; }
        public GPIO RadioControllerSeqIRQ { get; }
        public GPIO SynthesizerIRQ { get; }
        public GPIO SynthesizerSeqIRQ { get; }
        public GPIO FrameControllerIRQ { get; }
        public GPIO FrameControllerSeqIRQ { get; }
        public GPIO ModemIRQ { get; }
        public GPIO ModemSeqIRQ { get; }
        public GPIO AutomaticGainControlIRQ { get; }
        public GPIO AutomaticGainControlSeqIRQ { get; }
        public GPIO HostPortalIRQ { get; }
        public GPIO Lpw0PortalIRQ { get; }
        public GPIO RfMailboxIRQ { get; }
        public GPIO FswMailboxIRQ { get; }

        /// <summary>
        /// Each block spans four 0x1000 windows: the base registers, then SET, CLR and TGL.
        /// </summary>
        public const long BlockSize = 0x4000;

        public enum RadioBlock
        {
            Protimer = 0,
            Rac = 1,
            Synth = 2,
            Crc = 3,
            Frc = 4,
            Modem = 5,
            Agc = 6,
            HostPortal = 7,
            Lpw0Portal = 8,
            RfMailbox = 9,
            FswMailbox = 10,
        }

        /// <summary>
        /// Each line is high while any of its flag/enable register pairs has a common set bit.
        /// Blocks with two pairs, such as the protocol timer, OR the two results.
        /// </summary>
        private void UpdateInterrupts()
        {
            ProtocolTimerIRQ.Set(IsPending(RadioBlock.Protimer, 0x74, 0x78) || IsPending(RadioBlock.Protimer, 0x7C, 0x80));
            ProtocolTimerSeqIRQ.Set(IsPending(RadioBlock.Protimer, 0xA0, 0xA4) || IsPending(RadioBlock.Protimer, 0xA8, 0xAC));
            RadioControllerIRQ.Set(IsPending(RadioBlock.Rac, 0x1C, 0x20));
            RadioControllerSeqIRQ.Set(IsPending(RadioBlock.Rac, 0x28, 0x2C) || IsPending(RadioBlock.Rac, 0x44, 0x48));
            SynthesizerIRQ.Set(IsPending(RadioBlock.Synth, 0x08, 0x0C));
            SynthesizerSeqIRQ.Set(IsPending(RadioBlock.Synth, 0x10, 0x14));
            FrameControllerIRQ.Set(IsPending(RadioBlock.Frc, 0x68, 0x6C));
            FrameControllerSeqIRQ.Set(IsPending(RadioBlock.Frc, 0xB4, 0xB8));
            ModemIRQ.Set(IsPending(RadioBlock.Modem, (long)MODEM_Registers.InterruptFlags0, (long)MODEM_Registers.InterruptEnables0)
                || IsPending(RadioBlock.Modem, (long)MODEM_Registers.InterruptFlags1, (long)MODEM_Registers.InterruptEnables1));
            ModemSeqIRQ.Set(IsPending(RadioBlock.Modem, (long)MODEM_Registers.SeqInterruptFlags0, (long)MODEM_Registers.SeqInterruptEnables0)
                || IsPending(RadioBlock.Modem, (long)MODEM_Registers.SeqInterruptFlags1, (long)MODEM_Registers.SeqInterruptEnables1));
            AutomaticGainControlIRQ.Set(IsPending(RadioBlock.Agc, 0x48, 0x4C));
            AutomaticGainControlSeqIRQ.Set(IsPending(RadioBlock.Agc, 0xC0, 0xC4));
            HostPortalIRQ.Set(IsPending(RadioBlock.HostPortal, 0x0C, 0x10));
            Lpw0PortalIRQ.Set(IsPending(RadioBlock.Lpw0Portal, (long)LPW0PORTAL_Registers.InterruptFlags, (long)LPW0PORTAL_Registers.InterruptEnables));
            RfMailboxIRQ.Set(IsPending(RadioBlock.RfMailbox, (long)RfMailboxRegisters.InterruptFlags, (long)RfMailboxRegisters.InterruptEnables));
            FswMailboxIRQ.Set(IsPending(RadioBlock.FswMailbox, (long)FswMailboxRegisters.InterruptFlags, (long)FswMailboxRegisters.InterruptEnables));
        }

        private bool IsPending(RadioBlock block, long flagsOffset, long enablesOffset)
        {
            var collection = registersCollections[(int)block];
            // False when either register is missing from the block. Example: flags 0b0101 and
            // enables 0b0100 share bit 2, so the line is pending.
            return collection.TryPeek(flagsOffset, out var flags) && collection.TryPeek(enablesOffset, out var enables) && (flags & enables) != 0;
        }

        // "Set IF x": the flag and its SEQIF twin (the caller refreshes the IRQ lines)
        private static void SetFlags(IFlagRegisterField flag, IFlagRegisterField seqFlag)
        {
            // Only sets the flags; the caller must still call UpdateInterrupts for the lines to
            // follow.
            flag.Value = true;
            seqFlag.Value = true;
        }

        private readonly Machine machine;
        private readonly DoubleWordRegisterCollection[] registersCollections;
    }
}
