/*
 * Base for SiLabs peripherals that keep all registers in one double-word collection, built by the
 * derived class through BuildRegistersCollection. Reads and writes go through RegisterOffset. When
 * aliases are on, a write in the SET, CLR or TGL window peeks the current value, merges the
 * written bits into it and writes the result back to the base register. Reads in those windows
 * return the base register unchanged. Accesses the collection does not handle are logged, named
 * from the RegistersType enum when it has a matching member. A derived class must call Reset
 * itself once its own state exists.
 */
using System;
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Bus;

namespace Pelvito.Renode.Peripherals.Miscellaneous.SiLabs
{
    // Common base of the Silicon Labs Series 2 peripherals: a double-word register map at 0x000…0xFFF, optionally
    // mirrored at +0x1000 (SET), +0x2000 (CLR) and +0x3000 (TGL), and the CMU/EMU the peripheral is attached to.
    public abstract class SiLabsPeripheral : IDoubleWordPeripheral, IKnownSize
    {
        /// <summary>
        /// BuildRegistersCollection runs before the derived constructor body, so it can use derived
        /// field initializers but nothing that body assigns.
        /// </summary>
        protected SiLabsPeripheral(Machine machine, bool hasSetClearToggleAliases)
        {
            this.machine = machine;
            this.hasSetClearToggleAliases = hasSetClearToggleAliases;
            // no Reset() here: the derived constructor creates what its Reset() needs after this returns
            RegistersCollection = BuildRegistersCollection();
        }

        public virtual void Reset()
        {
            RegistersCollection.Reset();
        }

        /// <summary>
        /// An unhandled read logs a warning and returns 0 instead of throwing.
        /// </summary>
        public uint ReadDoubleWord(long offset)
        {
            if(!RegistersCollection.TryRead(RegisterOffset(offset), out var value))
            {
                LogUnhandled("read from", offset);
                return 0;
            }
            return value;
        }

        public void WriteDoubleWord(long offset, uint value)
        {
            var registerOffset = RegisterOffset(offset);
            // For example, offset 0x2010 with aliases on gives register 0x010 and window (0x2010 -
            // 0x010) / 0x1000 = 2, which is Clear. With aliases off, RegisterOffset returns the
            // offset unchanged, so the window is always None.
            var alias = (Alias)((offset - registerOffset) / AliasStep);
            if(alias != Alias.None)
            {
                // An alias write needs the register's current value; if the register is unknown,
                // the write is dropped and logged.
                if(!RegistersCollection.TryPeek(registerOffset, out var current))
                {
                    LogUnhandled($"write of 0x{value:X} to", offset);
                    return;
                }
                switch(alias)
                {
                case Alias.Set:
                    // Set ORs in the written bits: current 0x0F, value 0x30 gives 0x3F.
                    value = current | value;
                    break;
                case Alias.Clear:
                    // Clear removes the written bits: current 0x0F, value 0x03 gives 0x0C.
                    value = current & ~value;
                    break;
                case Alias.Toggle:
                    // Toggle flips the written bits: current 0x0F, value 0x05 gives 0x0A.
                    value = current ^ value;
                    break;
                }
            }
            // The merged value is written, so register callbacks see the full new value and not
            // the alias mask.
            if(!RegistersCollection.TryWrite(registerOffset, value))
            {
                LogUnhandled($"write of 0x{value:X} to", offset);
            }
        }

        /// <summary>
        /// False here, so WriteWSTATIC warns only in classes that override this.
        /// </summary>
        public virtual bool Enabled => false;

        public SiLabs_CMU Cmu { get; set; }

        public SiLabs_EMU Emu { get; set; }

        /// <summary>
        /// Four 0x1000 windows: the base registers followed by the SET, CLR and TGL aliases.
        /// </summary>
        public long Size => 0x4000;

        protected abstract DoubleWordRegisterCollection BuildRegistersCollection();

        protected abstract void UpdateInterrupts();

        protected abstract Type RegistersType { get; }

        protected DoubleWordRegisterCollection RegistersCollection { get; }

        /// <summary>
        /// Only warns; it does not block the write.
        /// </summary>
        protected void WriteWSTATIC()
        {
            if(Enabled)
            {
                this.Log(LogLevel.Warning, "Static configuration field written while the peripheral is enabled");
            }
        }

        protected bool TrySyncTime()
        {
            // host timers are exact at the current virtual time: nothing to catch up
            return true;
        }

        protected readonly Machine machine;

        /// <summary>
        /// With aliases on, 0x3004 maps to 0x004. Offsets below 0x1000, or at or above Size, pass
        /// through unchanged.
        /// </summary>
        private long RegisterOffset(long offset)
        {
            return hasSetClearToggleAliases && offset >= AliasStep && offset < Size ? offset % AliasStep : offset;
        }

        /// <summary>
        /// Uses the offset as the bus gave it. Enum.GetName returns null when no member has that
        /// value, and then the name suffix is left out.
        /// </summary>
        private void LogUnhandled(string access, long offset)
        {
            var name = Enum.GetName(RegistersType, Enum.ToObject(RegistersType, offset));
            this.Log(LogLevel.Warning, "Unhandled {0} offset 0x{1:X}{2}", access, offset, name != null ? $" ({name})" : "");
        }

        private readonly bool hasSetClearToggleAliases;

        private const long AliasStep = 0x1000;

        private enum Alias
        {
            None = 0,
            Set = 1,
            Clear = 2,
            Toggle = 3,
        }
    }
}
