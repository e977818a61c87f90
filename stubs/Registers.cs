// Stand-in of the emulator framework (host), written from the callers in src/ — not the real framework.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals;

namespace Pelvito.Renode.Core.Structure.Registers
{
    /// <summary>
    /// Renode's FieldMode also names Toggle and ReadToClear. This stub has neither, so WriteBits
    /// and ReadBits handle only the four modes below.
    /// </summary>
    [Flags]
    public enum FieldMode
    {
        Read = 1,
        Write = 2,
        Set = 4,
        WriteOneToClear = 16
    }

    public interface IRegisterField<T>
    {
        T Value { get; set; }
    }

    public interface IFlagRegisterField : IRegisterField<bool> { }

    public interface IValueRegisterField : IRegisterField<ulong> { }

    public interface IEnumRegisterField<TEnum> : IRegisterField<TEnum> where TEnum : struct, IConvertible { }

    public interface IProvidesRegisterCollection<T>
    {
        T RegistersCollection { get; }
    }

    // Register pipeline: a write stores each field by its mode, then calls the fields' write and change callbacks and the
    // register's; a read returns the stored bits through each field's value provider.
    public abstract class PeripheralRegister
    {
        private protected PeripheralRegister(IPeripheral parent, ulong resetValue, bool softResettable, int width)
        {
            this.width = width;
            registerMask = width >= 64 ? ulong.MaxValue : (1UL << width) - 1;
            ResetValue = resetValue & registerMask;
            SoftResettable = softResettable;
        }

        public ulong ResetValue { get; }
        public bool SoftResettable { get; }

        internal void AddField(RegisterField field)
        {
            Claim(field.Position, field.Width);
            fieldsMask |= field.Mask << field.Position;
            field.Stored = (ResetValue >> field.Position) & field.Mask;
            fields.Add(field);
        }

        internal void Claim(int position, int fieldWidth)
        {
            if(fieldWidth < 1 || position < 0 || position + fieldWidth > width)
            {
                throw new ArgumentException($"Field at bit {position} of width {fieldWidth} does not fit a {width}-bit register");
            }
            var mask = (fieldWidth >= 64 ? ulong.MaxValue : (1UL << fieldWidth) - 1) << position;
            if((occupiedMask & mask) != 0)
            {
                throw new ArgumentException($"Field at bit {position} of width {fieldWidth} overlaps another field");
            }
            occupiedMask |= mask;
        }

        internal ulong StoredBits
        {
            get
            {
                var result = ResetValue & ~fieldsMask;
                foreach(var f in fields)
                {
                    result |= (f.Stored & f.Mask) << f.Position;
                }
                return result;
            }
        }

        internal ulong ReadBits(bool runCallbacks)
        {
            var result = ResetValue & ~fieldsMask;
            var returned = new ulong[fields.Count];
            for(var i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                var value = 0UL;
                if(field.IsReadable)
                {
                    value = (field.HasProvider ? field.Provide(field.Stored) : field.Stored) & field.Mask;
                }
                returned[i] = value;
                result |= value << field.Position;
            }
            if(runCallbacks)
            {
                for(var i = 0; i < fields.Count; i++)
                {
                    fields[i].OnRead(fields[i].Stored, returned[i]);
                }
                registerReadCallback?.Invoke(StoredBits, result);
            }
            return result;
        }

        internal void WriteBits(ulong value)
        {
            value &= registerMask;
            var oldBits = StoredBits;
            var olds = new ulong[fields.Count];
            var written = new ulong[fields.Count];
            for(var i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                var old = field.Stored;
                var w = (value >> field.Position) & field.Mask;
                olds[i] = old;
                written[i] = w;
                if((field.Mode & FieldMode.WriteOneToClear) != 0)
                {
                    field.Stored = old & ~w;
                }
                else if((field.Mode & FieldMode.Set) != 0)
                {
                    field.Stored = old | w;
                }
                else if((field.Mode & FieldMode.Write) != 0)
                {
                    field.Stored = w;
                }
            }
            for(var i = 0; i < fields.Count; i++)
            {
                fields[i].OnWrite(olds[i], written[i]);
            }
            for(var i = 0; i < fields.Count; i++)
            {
                var current = fields[i].Stored;
                if(current != olds[i])
                {
                    fields[i].OnChange(olds[i], current);
                }
            }
            registerWriteCallback?.Invoke(oldBits, StoredBits);
            var newBits = StoredBits;
            if(newBits != oldBits)
            {
                registerChangeCallback?.Invoke(oldBits, newBits);
            }
        }

        internal void ResetFields()
        {
            foreach(var field in fields)
            {
                field.Stored = (ResetValue >> field.Position) & field.Mask;
            }
        }

        private protected Action<ulong, ulong> registerReadCallback;
        private protected Action<ulong, ulong> registerWriteCallback;
        private protected Action<ulong, ulong> registerChangeCallback;

        private ulong occupiedMask;
        private ulong fieldsMask;
        private readonly int width;
        private readonly ulong registerMask;
        private readonly List<RegisterField> fields = new List<RegisterField>();
    }

    public sealed class DoubleWordRegister : PeripheralRegister
    {
        public DoubleWordRegister(IPeripheral parent, ulong resetValue = 0, bool softResettable = true)
            : base(parent, resetValue, softResettable, 32)
        {
        }

        public DoubleWordRegister WithReadCallback(Action<uint, uint> readCallback)
        {
            if(readCallback != null)
            {
                registerReadCallback += (o, n) => readCallback((uint)o, (uint)n);
            }
            return this;
        }

        public DoubleWordRegister WithWriteCallback(Action<uint, uint> writeCallback)
        {
            if(writeCallback != null)
            {
                registerWriteCallback += (o, n) => writeCallback((uint)o, (uint)n);
            }
            return this;
        }

        public DoubleWordRegister WithChangeCallback(Action<uint, uint> changeCallback)
        {
            if(changeCallback != null)
            {
                registerChangeCallback += (o, n) => changeCallback((uint)o, (uint)n);
            }
            return this;
        }

        public uint Read()
        {
            return (uint)ReadBits(true);
        }

        public uint Peek()
        {
            return (uint)ReadBits(false);
        }

        public void Write(uint value)
        {
            WriteBits(value);
        }

        public void Reset()
        {
            ResetFields();
        }
    }

    public sealed class DoubleWordRegisterCollection
    {
        public DoubleWordRegisterCollection(IPeripheral parent, IDictionary<long, DoubleWordRegister> registersMap = null)
        {
            this.parent = parent;
            if(registersMap != null)
            {
                foreach(var entry in registersMap)
                {
                    AddRegister(entry.Key, entry.Value);
                }
            }
        }

        public uint Read(long offset)
        {
            if(TryRead(offset, out var value))
            {
                return value;
            }
            parent.Log(LogLevel.Warning, "Unhandled read from offset 0x{0:X}", offset);
            return 0;
        }

        public void Write(long offset, uint value)
        {
            if(!TryWrite(offset, value))
            {
                parent.Log(LogLevel.Warning, "Unhandled write to offset 0x{0:X}, value 0x{1:X}", offset, value);
            }
        }

        public bool TryRead(long offset, out uint value)
        {
            if(registers.TryGetValue(offset, out var register))
            {
                value = register.Read();
                return true;
            }
            value = 0;
            return false;
        }

        public bool TryWrite(long offset, uint value)
        {
            if(registers.TryGetValue(offset, out var register))
            {
                register.Write(value);
                return true;
            }
            return false;
        }

        public bool TryPeek(long offset, out uint value)
        {
            if(registers.TryGetValue(offset, out var register))
            {
                value = register.Peek();
                return true;
            }
            value = 0;
            return false;
        }

        public void AddRegister(long offset, DoubleWordRegister register)
        {
            registers.Add(offset, register); // a duplicate offset throws ArgumentException
        }

        public DoubleWordRegister DefineRegister(long offset, ulong resetValue = 0, bool softResettable = true)
        {
            var register = new DoubleWordRegister(parent, resetValue, softResettable);
            AddRegister(offset, register);
            return register;
        }

        public void Reset()
        {
            foreach(var register in registers.Values)
            {
                if(register.SoftResettable)
                {
                    register.Reset();
                }
            }
        }

        private readonly IPeripheral parent;
        private readonly Dictionary<long, DoubleWordRegister> registers = new Dictionary<long, DoubleWordRegister>();
    }

    internal abstract class RegisterField
    {
        protected RegisterField(int position, int width, FieldMode mode)
        {
            Position = position;
            Width = width;
            Mode = mode;
            Mask = width >= 64 ? ulong.MaxValue : (width <= 0 ? 0UL : (1UL << width) - 1);
        }

        public int Position { get; }
        public int Width { get; }
        public FieldMode Mode { get; }
        public ulong Mask { get; }
        public ulong Stored { get; set; }

        public bool IsReadable => (Mode & FieldMode.Read) != 0;

        public abstract bool HasProvider { get; }
        public abstract ulong Provide(ulong stored);
        public abstract void OnRead(ulong stored, ulong returned);
        public abstract void OnWrite(ulong old, ulong written);
        public abstract void OnChange(ulong old, ulong current);
    }

    internal abstract class RegisterField<T> : RegisterField, IRegisterField<T>
    {
        protected RegisterField(int position, int width, FieldMode mode, Action<T, T> readCallback, Action<T, T> writeCallback,
            Action<T, T> changeCallback, Func<T, T> valueProviderCallback)
            : base(position, width, mode)
        {
            this.readCallback = readCallback;
            this.writeCallback = writeCallback;
            this.changeCallback = changeCallback;
            this.valueProviderCallback = valueProviderCallback;
        }

        // Never calls the value provider.
        public T Value
        {
            get => FromBits(Stored);
            set => Stored = ToBits(value) & Mask;
        }

        public override bool HasProvider => valueProviderCallback != null;

        public override ulong Provide(ulong stored)
        {
            return ToBits(valueProviderCallback(FromBits(stored)));
        }

        public override void OnRead(ulong stored, ulong returned)
        {
            readCallback?.Invoke(FromBits(stored), FromBits(returned));
        }

        public override void OnWrite(ulong old, ulong written)
        {
            writeCallback?.Invoke(FromBits(old), FromBits(written));
        }

        public override void OnChange(ulong old, ulong current)
        {
            changeCallback?.Invoke(FromBits(old), FromBits(current));
        }

        protected abstract T FromBits(ulong bits);
        protected abstract ulong ToBits(T value);

        private readonly Action<T, T> readCallback;
        private readonly Action<T, T> writeCallback;
        private readonly Action<T, T> changeCallback;
        private readonly Func<T, T> valueProviderCallback;
    }

    internal sealed class FlagField : RegisterField<bool>, IFlagRegisterField
    {
        public FlagField(int position, FieldMode mode, Action<bool, bool> readCallback, Action<bool, bool> writeCallback,
            Action<bool, bool> changeCallback, Func<bool, bool> valueProviderCallback)
            : base(position, 1, mode, readCallback, writeCallback, changeCallback, valueProviderCallback)
        {
        }

        protected override bool FromBits(ulong bits) => bits != 0;
        protected override ulong ToBits(bool value) => value ? 1UL : 0UL;
    }

    internal sealed class ValueField : RegisterField<ulong>, IValueRegisterField
    {
        public ValueField(int position, int width, FieldMode mode, Action<ulong, ulong> readCallback, Action<ulong, ulong> writeCallback,
            Action<ulong, ulong> changeCallback, Func<ulong, ulong> valueProviderCallback)
            : base(position, width, mode, readCallback, writeCallback, changeCallback, valueProviderCallback)
        {
        }

        protected override ulong FromBits(ulong bits) => bits;
        protected override ulong ToBits(ulong value) => value;
    }

    // Converts stored bits <-> TEnum without validation (unnamed values pass); any underlying type up to 64 bits.
    internal sealed class EnumField<TEnum> : RegisterField<TEnum>, IEnumRegisterField<TEnum> where TEnum : struct, IConvertible
    {
        public EnumField(int position, int width, FieldMode mode, Action<TEnum, TEnum> readCallback, Action<TEnum, TEnum> writeCallback,
            Action<TEnum, TEnum> changeCallback, Func<TEnum, TEnum> valueProviderCallback)
            : base(position, width, mode, readCallback, writeCallback, changeCallback, valueProviderCallback)
        {
        }

        protected override TEnum FromBits(ulong bits)
        {
            return Unsafe.As<ulong, TEnum>(ref bits);
        }

        protected override ulong ToBits(TEnum value)
        {
            switch(Unsafe.SizeOf<TEnum>())
            {
            case 1:
                return Unsafe.As<TEnum, byte>(ref value);
            case 2:
                return Unsafe.As<TEnum, ushort>(ref value);
            case 4:
                return Unsafe.As<TEnum, uint>(ref value);
            default:
                return Unsafe.As<TEnum, ulong>(ref value);
            }
        }
    }

    public static class RegisterFieldExtensions
    {
        public static T WithFlag<T>(this T register, int position, out IFlagRegisterField flagField,
            FieldMode mode = FieldMode.Read | FieldMode.Write,
            Action<bool, bool> readCallback = null, Action<bool, bool> writeCallback = null,
            Action<bool, bool> changeCallback = null, Func<bool, bool> valueProviderCallback = null,
            string name = null) where T : PeripheralRegister
        {
            var field = new FlagField(position, mode, readCallback, writeCallback, changeCallback, valueProviderCallback);
            register.AddField(field);
            flagField = field;
            return register;
        }

        public static T WithFlag<T>(this T register, int position,
            FieldMode mode = FieldMode.Read | FieldMode.Write,
            Action<bool, bool> readCallback = null, Action<bool, bool> writeCallback = null,
            Action<bool, bool> changeCallback = null, Func<bool, bool> valueProviderCallback = null,
            string name = null) where T : PeripheralRegister
        {
            return register.WithFlag(position, out _, mode, readCallback, writeCallback, changeCallback, valueProviderCallback, name);
        }

        public static T WithValueField<T>(this T register, int position, int width, out IValueRegisterField valueField,
            FieldMode mode = FieldMode.Read | FieldMode.Write,
            Action<ulong, ulong> readCallback = null, Action<ulong, ulong> writeCallback = null,
            Action<ulong, ulong> changeCallback = null, Func<ulong, ulong> valueProviderCallback = null,
            string name = null) where T : PeripheralRegister
        {
            var field = new ValueField(position, width, mode, readCallback, writeCallback, changeCallback, valueProviderCallback);
            register.AddField(field);
            valueField = field;
            return register;
        }

        public static T WithValueField<T>(this T register, int position, int width,
            FieldMode mode = FieldMode.Read | FieldMode.Write,
            Action<ulong, ulong> readCallback = null, Action<ulong, ulong> writeCallback = null,
            Action<ulong, ulong> changeCallback = null, Func<ulong, ulong> valueProviderCallback = null,
            string name = null) where T : PeripheralRegister
        {
            return register.WithValueField(position, width, out _, mode, readCallback, writeCallback, changeCallback, valueProviderCallback, name);
        }

        public static T WithEnumField<T, TEnum>(this T register, int position, int width, out IEnumRegisterField<TEnum> enumField,
            FieldMode mode = FieldMode.Read | FieldMode.Write,
            Action<TEnum, TEnum> readCallback = null, Action<TEnum, TEnum> writeCallback = null,
            Action<TEnum, TEnum> changeCallback = null, Func<TEnum, TEnum> valueProviderCallback = null,
            string name = null) where T : PeripheralRegister where TEnum : struct, IConvertible
        {
            var field = new EnumField<TEnum>(position, width, mode, readCallback, writeCallback, changeCallback, valueProviderCallback);
            register.AddField(field);
            enumField = field;
            return register;
        }

        public static T WithEnumField<T, TEnum>(this T register, int position, int width,
            FieldMode mode = FieldMode.Read | FieldMode.Write,
            Action<TEnum, TEnum> readCallback = null, Action<TEnum, TEnum> writeCallback = null,
            Action<TEnum, TEnum> changeCallback = null, Func<TEnum, TEnum> valueProviderCallback = null,
            string name = null) where T : PeripheralRegister where TEnum : struct, IConvertible
        {
            return register.WithEnumField<T, TEnum>(position, width, out _, mode, readCallback, writeCallback, changeCallback, valueProviderCallback, name);
        }

        // Reserved bits and tags hold no state: they read their reset-value bits and ignore writes.
        public static T WithReservedBits<T>(this T register, int position, int width) where T : PeripheralRegister
        {
            register.Claim(position, width);
            return register;
        }

        public static T WithTag<T>(this T register, string name, int position, int width) where T : PeripheralRegister
        {
            register.Claim(position, width);
            return register;
        }

        public static T WithTaggedFlag<T>(this T register, string name, int position) where T : PeripheralRegister
        {
            register.Claim(position, 1);
            return register;
        }
    }

    public static class RegisterDefinitionExtensions
    {
        public static DoubleWordRegister Define(this Enum register, IProvidesRegisterCollection<DoubleWordRegisterCollection> peripheral,
            ulong resetValue = 0, bool softResettable = true, string name = "")
        {
            return peripheral.RegistersCollection.DefineRegister(Convert.ToInt64(register), resetValue, softResettable);
        }

        public static void DefineMany(this Enum firstRegister, IProvidesRegisterCollection<DoubleWordRegisterCollection> peripheral,
            uint count, Action<DoubleWordRegister, int> setup, uint stepInBytes = 4, ulong resetValue = 0,
            bool softResettable = true, string name = "")
        {
            var first = Convert.ToInt64(firstRegister);
            for(var i = 0; i < count; i++)
            {
                var register = peripheral.RegistersCollection.DefineRegister(first + i * (long)stepInBytes, resetValue, softResettable);
                setup?.Invoke(register, i);
            }
        }

        public static void DefineMany(this IProvidesRegisterCollection<DoubleWordRegisterCollection> peripheral, Enum firstRegister,
            uint count, Func<DoubleWordRegister, int, DoubleWordRegister> setup, uint stepInBytes = 4, ulong resetValue = 0,
            bool softResettable = true, string name = "")
        {
            var first = Convert.ToInt64(firstRegister);
            for(var i = 0; i < count; i++)
            {
                var register = peripheral.RegistersCollection.DefineRegister(first + i * (long)stepInBytes, resetValue, softResettable);
                setup?.Invoke(register, i);
            }
        }
    }
}
