/*
 * Decodes a precision field into signedness and element size, and reads and writes little-endian
 * integers of 1 to 8 bytes in byte buffers. It also shifts a value right under one of six rounding
 * modes. The shifts work in Int128, so adding a rounding offset to a value near the long limits
 * cannot overflow.
 */
using System;

namespace Pelvito.Renode.Peripherals.ARM_Ethos
{
    // Shared by ARM_EthosU55 and ARM_EthosU85: operand names, element access and the rounding rules of the output stage.
    public static class ARM_EthosCommon
    {
        public static (bool Signed, int ByteLength) DecodeActivationType(ushort precision, bool isOutput, bool allowInt64 = false)
        {
            var signed = (precision & 1) != 0;
            var size = isOutput ? (precision >> 1) & 3 : (precision >> 2) & 3;
            var byteLength = size switch
            {
                0 => 1,
                1 => 2,
                2 => 4,
                _ => allowInt64 ? 8 : 0
            };
            return (signed, byteLength);
        }

        public static long ReadValue(byte[] buffer, int offset, int byteLength, bool signed)
        {
            ulong value = 0;
            // The loop starts at the highest byte, so buffer bytes FF 7F read as 0x7FFF. Below 8
            // bytes, a set top bit is sign-extended when signed, so FF FF gives -1 signed and
            // 65535 unsigned.
            for(var i = byteLength - 1; i >= 0; i--)
            {
                value = (value << 8) | buffer[offset + i];
            }
            if(byteLength >= 8)
            {
                return (long)value;
            }
            var bits = 8 * byteLength;
            if(signed && (value & (1UL << (bits - 1))) != 0)
            {
                value |= ulong.MaxValue << bits;
            }
            return (long)value;
        }

        public static void WriteValue(byte[] buffer, long offset, long value, int byteLength)
        {
            for(var i = 0; i < byteLength; i++)
            {
                // Only the low byteLength bytes are written, so 300 written as one byte stores 44.
                buffer[offset + i] = (byte)(value >> (8 * i));
            }
        }

        public static long RoundedShiftRight(long value, int shift, RoundingMode mode, int doubleRound)
        {
            if(shift <= 0)
            {
                return value;
            }
            Int128 x = value;
            switch(mode)
            {
                case RoundingMode.TruncateToLower:
                    return (long)(x >> shift);
                case RoundingMode.TruncateToZero:
                    // The magnitude is shifted, so -5 shifted by 1 gives -2 here, whereas
                    // TruncateToLower gives -3.
                    return (long)(x >= 0 ? x >> shift : -((-x) >> shift));
                case RoundingMode.Natural:
                    return RoundNatural(x, shift);
                case RoundingMode.Symmetric:
                    return RoundSymmetric(x, shift);
                case RoundingMode.DoubleSymmetric:
                case RoundingMode.DoubleAsymmetric:
                    // When the shift exceeds position + 1, this first adds 2^position and drops
                    // position + 1 bits, then rounds over the remaining shift. The position
                    // defaults to 30 when doubleRound is zero.
                    var position = doubleRound != 0 ? doubleRound : 30;
                    if(shift > position + 1)
                    {
                        x = (x + ((Int128)1 << position)) >> (position + 1);
                        shift -= position + 1;
                    }
                    return mode == RoundingMode.DoubleSymmetric ? RoundSymmetric(x, shift) : RoundNatural(x, shift);
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode));
            }
        }

        private static long RoundNatural(Int128 x, int shift)
        {
            // Adding half and then flooring sends ties upward. With a shift of 1, 5 gives 3 and -5
            // gives -2.
            return (long)((x + ((Int128)1 << (shift - 1))) >> shift);
        }

        private static long RoundSymmetric(Int128 x, int shift)
        {
            // Rounding the magnitude sends ties away from zero. With a shift of 1, -5 gives -3.
            var half = (Int128)1 << (shift - 1);
            return (long)(x >= 0 ? (x + half) >> shift : -((-x + half) >> shift));
        }

        public enum FeatureMap
        {
            Ifm,
            Ifm2,
            Ofm
        }

        public enum IfmUpscaleMode
        {
            None = 0,
            Nearest = 1,
            InsertZeros = 2
        }

        public enum RoundingMode
        {
            DoubleSymmetric = 0,
            Natural = 1,
            DoubleAsymmetric = 2,
            Symmetric = 3,
            TruncateToZero = 4,
            TruncateToLower = 5
        }
    }
}
