// Stand-in of the emulator framework (host), written from the callers in src/ — not the real framework.
using System;
using System.Collections.Generic;
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Logging;

namespace Pelvito.Renode.Peripherals.Bus
{
    public interface IBusPeripheral : IPeripheral { }

    public interface IKnownSize
    {
        long Size { get; }
    }

    public interface IDoubleWordPeripheral : IBusPeripheral
    {
        uint ReadDoubleWord(long offset);
        void WriteDoubleWord(long offset, uint value);
    }

    public interface IBusController
    {
        byte[] ReadBytes(ulong address, int count);
        void ReadBytes(ulong address, int count, byte[] destination, int startIndex);
        void WriteBytes(byte[] bytes, ulong address);
        void WriteBytes(byte[] bytes, ulong address, int startingIndex, long count);
    }

    // Memory-backed bus: every address not claimed by a registered peripheral is sparse RAM (unwritten bytes read 0).
    public class SystemBus : IBusController
    {
        public void Register(IBusPeripheral peripheral, ulong address, ulong size)
        {
            foreach(var m in mappings)
            {
                if(address < m.Address + m.Size && m.Address < address + size)
                {
                    throw new ArgumentException($"Range 0x{address:X} size 0x{size:X} overlaps a registered peripheral at 0x{m.Address:X}");
                }
            }
            mappings.Add(new Mapping(peripheral, address, size));
        }

        /// <summary>
        /// Unclaimed addresses read and write sparse RAM in this stub. In Renode, RAM is itself a
        /// registered memory peripheral, and an access where nothing is mapped is logged as going
        /// to a non-existing peripheral and reads 0.
        /// </summary>
        public uint ReadDoubleWord(ulong address)
        {
            if(TryFind(address, out var m))
            {
                return ReadPeripheral(m, address);
            }
            uint result = 0;
            for(var i = 0; i < 4; i++)
            {
                result |= (uint)ReadMemoryByte(address + (ulong)i) << (8 * i);
            }
            return result;
        }

        public void WriteDoubleWord(ulong address, uint value)
        {
            if(TryFind(address, out var m))
            {
                WritePeripheral(m, address, value);
                return;
            }
            for(var i = 0; i < 4; i++)
            {
                WriteMemoryByte(address + (ulong)i, (byte)(value >> (8 * i)));
            }
        }

        public byte[] ReadBytes(ulong address, int count)
        {
            var result = new byte[count];
            ReadBytes(address, count, result, 0);
            return result;
        }

        public void ReadBytes(ulong address, int count, byte[] destination, int startIndex)
        {
            var i = 0;
            while(i < count)
            {
                var a = address + (ulong)i;
                if(TryFind(a, out var m))
                {
                    if((a - m.Address) % 4 == 0 && count - i >= 4)
                    {
                        var value = ReadPeripheral(m, a);
                        for(var j = 0; j < 4; j++)
                        {
                            destination[startIndex + i + j] = (byte)(value >> (8 * j));
                        }
                        i += 4;
                        continue;
                    }
                    m.Peripheral.Log(LogLevel.Warning, "Unaligned/partial read of 0x{0:X} ignored", a);
                    destination[startIndex + i] = 0;
                    i++;
                    continue;
                }
                destination[startIndex + i] = ReadMemoryByte(a);
                i++;
            }
        }

        public void WriteBytes(byte[] bytes, ulong address)
        {
            WriteBytes(bytes, address, 0, bytes.Length);
        }

        public void WriteBytes(byte[] bytes, ulong address, int startingIndex, long count)
        {
            long i = 0;
            while(i < count)
            {
                var a = address + (ulong)i;
                if(TryFind(a, out var m))
                {
                    if((a - m.Address) % 4 == 0 && count - i >= 4)
                    {
                        var value = BitConverter.ToUInt32(bytes, startingIndex + (int)i);
                        WritePeripheral(m, a, value);
                        i += 4;
                        continue;
                    }
                    m.Peripheral.Log(LogLevel.Warning, "Unaligned/partial write of 0x{0:X} ignored", a);
                    i++;
                    continue;
                }
                WriteMemoryByte(a, bytes[startingIndex + i]);
                i++;
            }
        }

        private static uint ReadPeripheral(Mapping m, ulong address)
        {
            var offset = (long)(address - m.Address);
            if(offset % 4 != 0 || !(m.Peripheral is IDoubleWordPeripheral p))
            {
                m.Peripheral.Log(LogLevel.Warning, "Unsupported read at offset 0x{0:X} ignored", offset);
                return 0;
            }
            return p.ReadDoubleWord(offset);
        }

        private static void WritePeripheral(Mapping m, ulong address, uint value)
        {
            var offset = (long)(address - m.Address);
            if(offset % 4 != 0 || !(m.Peripheral is IDoubleWordPeripheral p))
            {
                m.Peripheral.Log(LogLevel.Warning, "Unsupported write of 0x{0:X} at offset 0x{1:X} ignored", value, offset);
                return;
            }
            p.WriteDoubleWord(offset, value);
        }

        private bool TryFind(ulong address, out Mapping mapping)
        {
            foreach(var m in mappings)
            {
                if(address >= m.Address && address - m.Address < m.Size)
                {
                    mapping = m;
                    return true;
                }
            }
            mapping = null;
            return false;
        }

        private byte ReadMemoryByte(ulong address)
        {
            return pages.TryGetValue(address >> PageBits, out var page) ? page[address & PageMask] : (byte)0;
        }

        private void WriteMemoryByte(ulong address, byte value)
        {
            if(!pages.TryGetValue(address >> PageBits, out var page))
            {
                if(value == 0)
                {
                    return;
                }
                page = new byte[1 << PageBits];
                pages[address >> PageBits] = page;
            }
            page[address & PageMask] = value;
        }

        private readonly List<Mapping> mappings = new List<Mapping>();
        private readonly Dictionary<ulong, byte[]> pages = new Dictionary<ulong, byte[]>();

        private const int PageBits = 12;
        private const ulong PageMask = (1UL << PageBits) - 1;

        private sealed class Mapping
        {
            public Mapping(IBusPeripheral peripheral, ulong address, ulong size)
            {
                Peripheral = peripheral;
                Address = address;
                Size = size;
            }

            public IBusPeripheral Peripheral { get; }
            public ulong Address { get; }
            public ulong Size { get; }
        }
    }

    public abstract class BasicDoubleWordPeripheral : IDoubleWordPeripheral, IProvidesRegisterCollection<DoubleWordRegisterCollection>
    {
        protected BasicDoubleWordPeripheral(IMachine machine)
        {
            RegistersCollection = new DoubleWordRegisterCollection(this);
            sysbus = machine.GetSystemBus(this);
        }

        public virtual void Reset()
        {
            RegistersCollection.Reset();
        }

        public virtual uint ReadDoubleWord(long offset)
        {
            return RegistersCollection.Read(offset);
        }

        public virtual void WriteDoubleWord(long offset, uint value)
        {
            RegistersCollection.Write(offset, value);
        }

        public DoubleWordRegisterCollection RegistersCollection { get; }

        protected readonly IBusController sysbus;
    }
}

namespace Pelvito.Renode.Peripherals.DMA
{
    using Pelvito.Renode.Peripherals.Bus;

    public enum TransferType
    {
        DoubleWord = 4
    }

    public struct Place
    {
        public Place(ulong address)
        {
            Address = address;
        }

        public ulong Address { get; }

        public override string ToString()
        {
            return $"0x{Address:X}";
        }
    }

    public struct Request
    {
        public Request(Place source, Place destination, int size, TransferType readTransferType, TransferType writeTransferType)
        {
            Source = source;
            Destination = destination;
            Size = size;
            ReadTransferType = readTransferType;
            WriteTransferType = writeTransferType;
        }

        public Place Source { get; }
        public Place Destination { get; }
        public int Size { get; }
        public TransferType ReadTransferType { get; }
        public TransferType WriteTransferType { get; }

        public override string ToString()
        {
            return $"DMA request: {Size} bytes from {Source} to {Destination} ({ReadTransferType}/{WriteTransferType})";
        }
    }

    public class DmaEngine
    {
        public DmaEngine(IBusController systemBus)
        {
            this.systemBus = systemBus;
        }

        // Synchronous: everything is read first, then written (overlap-safe).
        public void IssueCopy(Request request)
        {
            if(request.Size <= 0)
            {
                return;
            }
            var data = systemBus.ReadBytes(request.Source.Address, request.Size);
            systemBus.WriteBytes(data, request.Destination.Address);
        }

        private readonly IBusController systemBus;
    }
}
