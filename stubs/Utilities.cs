// Stand-in of the emulator framework (host), written from the callers in src/ — not the real framework.
using System;

namespace Pelvito.Renode.Utilities
{
    public static class BitHelper
    {
        public static uint GetValue(uint reg, int offset, int size)
        {
            return (uint)((reg >> offset) & Mask(size));
        }

        public static ushort GetValue(ushort reg, int offset, int size)
        {
            return (ushort)(((uint)reg >> offset) & Mask(size));
        }

        public static bool[] GetBits(uint reg)
        {
            var result = new bool[32];
            for(var i = 0; i < 32; i++)
            {
                result[i] = ((reg >> i) & 1) != 0;
            }
            return result;
        }

        public static ulong SignExtend(ulong value, int size)
        {
            if(size <= 0 || size >= 64)
            {
                return value;
            }
            var mask = Mask(size);
            return ((value >> (size - 1)) & 1) != 0 ? value | ~mask : value & mask;
        }

        public static ulong SignTruncate(long value, int size)
        {
            return (ulong)value & Mask(size);
        }

        // Little-endian packing: byte i goes to word i/4, bits 8*(i%4); a partial last word is zero-padded.
        public static void ToUintAndCopy(byte[] source, uint[] destination)
        {
            if(source.Length > 4L * destination.Length)
            {
                throw new ArgumentException($"{source.Length} bytes do not fit into {destination.Length} words");
            }
            var words = (source.Length + 3) / 4;
            for(var w = 0; w < words; w++)
            {
                uint value = 0;
                for(var b = 0; b < 4; b++)
                {
                    var i = w * 4 + b;
                    if(i < source.Length)
                    {
                        value |= (uint)source[i] << (8 * b);
                    }
                }
                destination[w] = value;
            }
        }

        private static ulong Mask(int size)
        {
            return size >= 64 ? ulong.MaxValue : (size <= 0 ? 0UL : (1UL << size) - 1);
        }
    }

    // Reads LSB-first: bytes from index 0 upwards, bit 0 of each byte first; the first bit read is bit 0 of the result.
    public class BitStreamReader
    {
        public BitStreamReader(byte[] buffer)
        {
            this.buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        }

        public bool ReadAsBool()
        {
            return Read(1, 1) != 0;
        }

        public byte ReadAsByte(uint bitCount)
        {
            return (byte)Read(bitCount, 8);
        }

        public uint ReadAsUInt32(uint bitCount)
        {
            return (uint)Read(bitCount, 32);
        }

        public ulong ReadAsUInt64(uint bitCount)
        {
            return Read(bitCount, 64);
        }

        public void AlignTo(uint bitAlignment)
        {
            if(bitAlignment == 0)
            {
                return;
            }
            var remainder = position % bitAlignment;
            if(remainder != 0)
            {
                position += bitAlignment - remainder;
            }
        }

        private ulong Read(uint bitCount, uint maxBits)
        {
            if(bitCount > maxBits)
            {
                throw new ArgumentOutOfRangeException(nameof(bitCount), $"Cannot read {bitCount} bits into a {maxBits}-bit value");
            }
            if(bitCount == 0)
            {
                return 0;
            }
            if(position + bitCount > (ulong)buffer.LongLength * 8)
            {
                throw new ArgumentOutOfRangeException(nameof(bitCount), $"Reading {bitCount} bits at bit {position} passes the end of the {buffer.Length}-byte buffer");
            }
            ulong result = 0;
            for(var i = 0; i < bitCount; i++)
            {
                var bit = position + (ulong)i;
                if(((buffer[bit / 8] >> (int)(bit % 8)) & 1) != 0)
                {
                    result |= 1UL << i;
                }
            }
            position += bitCount;
            return result;
        }

        private readonly byte[] buffer;
        private ulong position;
    }
}
