/*
 * Runs NPU command streams on the "ethosu55" peripheral and checks the status register, the IRQ
 * line and the bytes the NPU writes to memory. EthosStream collects 32-bit command words, given
 * raw or built with Cmd0, Cmd1 and FeatureMaps. Run copies these words to address 0, points the
 * queue there and starts it, then returns the status read straight afterwards, so a stream is
 * expected to finish within the start write. Input maps, weights, scales and tables are placed
 * with Load or raw bus writes, and results are compared as hex from Dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelvito.Example;

namespace Pelvito.Tests
{
    // Builds a command stream as a driver does (CMD0 = opcode | param << 16; CMD1 = opcode | 0x4000 | param << 16, payload)
    // and runs it from address 0: QBASE0 0x010, QSIZE 0x020, CMD 0x008 <- 1.
    internal sealed class EthosStream
    {
        public EthosStream(params uint[] words)
        {
            this.words.AddRange(words);
        }

        /// <summary>
        /// Stream size in bytes, which Run writes to QSIZE.
        /// </summary>
        public int Bytes => words.Count * 4;

        public EthosStream Cmd0(int opcode, int parameter = 0)
        {
            // The parameter is cast to ushort so negatives fit the upper half: -128 becomes
            // 0xFF80, and Cmd0(0x105, 1) gives 0x00010105.
            words.Add((uint)opcode | (uint)(ushort)parameter << 16);
            return this;
        }

        public EthosStream Cmd1(int opcode, uint payload, int parameter = 0)
        {
            // Bit 0x4000 marks a two-word command whose second word is the payload; Cmd1(0x000,
            // 0x1000) appends 0x00004000 and then 0x00001000.
            words.Add((uint)opcode | 0x4000 | (uint)(ushort)parameter << 16);
            words.Add(payload);
            return this;
        }

        // int8 NHWC IFM at 0x1000, IFM2 at 0x1100 (width x height x depth), OFM at 0x1200; clip to int8;
        // OFM_SCALE 1 with the given parameter (shift, U85 rounding), OPA/OPB (U55) or IFM/IFM2 (U85) scales 1.
        public EthosStream FeatureMaps(bool u55, int width, int height, int depth, int ofmWidth, int ofmHeight, int ofmDepth, int ofmScaleParameter = 0)
        {
            // Sizes are sent as the value minus one, so width 2 is sent as 1. After each base
            // address the next two payloads are depth and width * depth, the byte steps between
            // pixels and between rows of an NHWC int8 map; width 2 and depth 2 give 2 and 4. 0x126
            // and 0x127 clip to -128 (0xFF80) and 127.
            var stream = Cmd0(0x105, 1).Cmd0(0x104, depth - 1).Cmd0(0x10A, width - 1).Cmd0(0x10B, height - 1)
                .Cmd1(0x000, 0x1000).Cmd1(0x004, (uint)depth).Cmd1(0x005, (uint)(width * depth))
                .Cmd0(0x185, 1).Cmd0(0x18A, width - 1).Cmd0(0x18B, height - 1)
                .Cmd1(0x080, 0x1100).Cmd1(0x084, (uint)depth).Cmd1(0x085, (uint)(width * depth))
                .Cmd0(0x111, ofmWidth - 1).Cmd0(0x112, ofmHeight - 1).Cmd0(0x113, ofmDepth - 1).Cmd0(0x11A, ofmWidth - 1).Cmd0(0x11B, ofmHeight - 1)
                .Cmd1(0x010, 0x1200).Cmd1(0x014, (uint)ofmDepth).Cmd1(0x015, (uint)(ofmWidth * ofmDepth))
                .Cmd0(0x126, 0xFF80).Cmd0(0x127, 0x7F)
                .Cmd1(0x024, 1, ofmScaleParameter).Cmd1(0x025, 1).Cmd1(0x026, 1);
            // U55 shared buffer layout: IFM_IB_END 8, AB_START 46 (256 MACs), IFM2_IB_START 4
            return u55 ? stream.Cmd0(0x10D, 8).Cmd0(0x12D, 46).Cmd0(0x18D, 4) : stream;
        }

        public uint Run(Platform platform, string name)
        {
            // The stream overwrites memory from address 0, so it must stay below 0x1000 (1024
            // words), where the input map starts.
            platform.Machine.SystemBus.WriteBytes(words.SelectMany(BitConverter.GetBytes).ToArray(), 0);
            // 0x010 and 0x014 are zeroed and QSIZE is set before bit 0 of CMD starts the queue;
            // 0x004 is read straight after, with no waiting.
            platform.Write(name, 0x010, 0);
            platform.Write(name, 0x014, 0);
            platform.Write(name, 0x020, (uint)Bytes);
            platform.Write(name, 0x008, 1);
            return platform.Read(name, 0x004);
        }

        public static void Load(Platform platform, ulong address, string hex)
        {
            // Hex digits are bytes in address order, so "01FE0364" stores the int8 values 1, -2, 3
            // and 100 from address upwards.
            platform.Machine.SystemBus.WriteBytes(Convert.FromHexString(hex), address);
        }

        public static string Dump(Platform platform, ulong address, int count)
        {
            // Convert.ToHexString gives uppercase digits, so expected strings must be uppercase.
            return Convert.ToHexString(platform.Machine.SystemBus.ReadBytes(address, count));
        }

        private readonly List<uint> words = new List<uint>();
    }

    public class EthosU55Tests
    {
        [Fact]
        public void IdentificationAndConfigurationRegistersReadTheirConstants()
        {
            var platform = new Platform();
            Assert.Equal(0x10104201u, platform.Read(Npu, 0x000));
            Assert.Equal(0x00003008u, platform.Read(Npu, 0x028));
            Assert.Equal(0x80u, platform.Read(Npu, 0xFE0));
        }

        [Fact]
        public void LockIsTakenHeldAndReleased()
        {
            var platform = new Platform();
            // A nonzero write to 0x02C takes the lock while it reads 0; a different value is
            // ignored while the lock is held, and writing 0 releases it.
            platform.Write(Npu, 0x02C, 5);
            Assert.Equal(5u, platform.Read(Npu, 0x02C));
            platform.Write(Npu, 0x02C, 7);
            Assert.Equal(5u, platform.Read(Npu, 0x02C));
            platform.Write(Npu, 0x02C, 0);
            Assert.Equal(0u, platform.Read(Npu, 0x02C));
        }

        [Fact]
        public void StreamRunsToStopRaisesIrqAndCommandClearsIt()
        {
            var platform = new Platform();
            // The stream is opcode 0x001 with parameter 2, then the stop with parameter 1. The
            // status upper half reads 0x0003, the OR of the two parameters, where the other
            // streams, which end in only a parameter-1 stop, give 0x0001. Writing 2 to CMD turns
            // the low 0x22 into 0x20 and lowers the IRQ.
            Assert.Equal(0x00030022u, new EthosStream(0x00020001, 0x00010000).Run(platform, Npu));
            Assert.True(platform.EthosU55.IRQ.IsSet);
            platform.Write(Npu, 0x008, 2);
            Assert.Equal(0x00030020u, platform.Read(Npu, 0x004));
            Assert.False(platform.EthosU55.IRQ.IsSet);
            // Writing those upper bits to CMD clears them from the status.
            platform.Write(Npu, 0x008, 0x00030000);
            Assert.Equal(0x00000020u, platform.Read(Npu, 0x004));
        }

        [Fact]
        public void UnknownOpcodeSetsParseErrorUntilReset()
        {
            var platform = new Platform();
            // Status 0x10 with no IRQ is expected for this opcode. The flag stays set across the
            // next, otherwise valid stream, and only writing 3 to 0x00C clears the status, after
            // which 0x024 reads back 3.
            Assert.Equal(0x10u, new EthosStream(0x00000004).Run(platform, Npu));
            Assert.False(platform.EthosU55.IRQ.IsSet);
            Assert.Equal(0x10u, new EthosStream(0x00010000).Run(platform, Npu));
            platform.Write(Npu, 0x00C, 3);
            Assert.Equal(0u, platform.Read(Npu, 0x004));
            Assert.Equal(3u, platform.Read(Npu, 0x024));
        }

        [Fact]
        public void ElementwiseAddWritesTheSaturatedSum()
        {
            var platform = new Platform();
            // IFM holds 1, -2, 3, 100 and IFM2 holds 2, 5, -7, 100; the sums 3, 3, -4 and 200 clip
            // to the int8 range, giving 03 03 FC 7F.
            EthosStream.Load(platform, 0x1000, "01FE0364");
            EthosStream.Load(platform, 0x1100, "0205F964");
            // The same commands as FeatureMaps(true, 2, 2, 1, 2, 2, 1) plus 0x114 = 0x0101, in a
            // different order, followed by opcode 0x006 with mode 1 (add) and the stop.
            var stream = new EthosStream(
                0x00010105, 0x01010114, 0x00010185, 0x00000104, 0x0001010A, 0x0001010B, 0x0001018A, 0x0001018B, 0x00010111, 0x00010112, 0x00000113,
                0x0001011A, 0x0001011B, 0x0008010D, 0x002E012D, 0x0004018D, 0x00004000, 0x00001000, 0x00004004, 0x00000001, 0x00004005, 0x00000002,
                0x00004080, 0x00001100, 0x00004084, 0x00000001, 0x00004085, 0x00000002, 0x00004010, 0x00001200, 0x00004014, 0x00000001, 0x00004015,
                0x00000002, 0xFF800126, 0x007F0127, 0x00004024, 0x00000001, 0x00004025, 0x00000001, 0x00004026, 0x00000001, 0x00010006, 0x00010000);
            Assert.Equal(0x00010022u, stream.Run(platform, Npu));
            Assert.Equal(0xACu, platform.Read(Npu, 0x018));
            Assert.Equal("0303FC7F", EthosStream.Dump(platform, 0x1200, 4));
        }

        [Fact]
        public void ElementwiseAbsIsUnaryAndSaturates()
        {
            var platform = new Platform();
            // 1, -5, -128, 100 become 1, 5, 128 and 100, and 128 clips to 127, giving 01 05 7F 64;
            // no second input is loaded because the operation is unary.
            EthosStream.Load(platform, 0x1000, "01FB8064");
            var stream = new EthosStream().FeatureMaps(true, 4, 1, 1, 4, 1, 1).Cmd0(0x114, 0x0101).Cmd0(0x006, 6).Cmd0(0x000, 1);
            Assert.Equal(0x00010022u, stream.Run(platform, Npu));
            Assert.Equal("01057F64", EthosStream.Dump(platform, 0x1200, 4));
        }

        // OFM precision [15:14]: 0 double symmetric, 1 truncate towards zero, 2 natural; 15 and -15 shifted right by 1
        [Theory]
        [InlineData(0, "08F8")]
        [InlineData(1, "07F9")]
        [InlineData(2, "08F9")]
        public void MultiplyIsRescaledWithTheOfmRoundingMode(int roundingMode, string expected)
        {
            var platform = new Platform();
            // The products are 3 * 5 = 15 and -3 * 5 = -15. Shift 1 halves them to 7.5 and -7.5,
            // which rounding modes 0, 1 and 2 (0x114 bits 14-15) turn into 8/-8, 7/-7 and 8/-7.
            EthosStream.Load(platform, 0x1000, "03FD");
            EthosStream.Load(platform, 0x1100, "0505");
            // ofmScaleParameter 1 becomes the parameter of the OFM scale command, the shift of one
            // bit; opcode 0x006 with mode 0 is the multiply.
            var stream = new EthosStream().FeatureMaps(true, 2, 1, 1, 2, 1, 1, ofmScaleParameter: 1)
                .Cmd0(0x114, 0x0101 | roundingMode << 14).Cmd0(0x006, 0).Cmd0(0x000, 1);
            Assert.Equal(0x00010022u, stream.Run(platform, Npu));
            Assert.Equal(expected, EthosStream.Dump(platform, 0x1200, 2));
        }

        // IFM 01 FE 03 64: MAX 2x2 = 100; AVERAGE 2x2 = 102 * 1 >> 2 = 25.5 -> 26; REDUCE_SUM over the 4 channels = 102;
        // with per-channel scaling (OFM precision bit 8 clear) REDUCE_SUM takes the stream's bias 1 and shift 1: 103 >> 1 -> 52
        [Theory]
        [InlineData(0, 2, 2, 1, 2, 0, 0x0101, "64")]
        [InlineData(1, 2, 2, 1, 2, 2, 0x0101, "1A")]
        [InlineData(2, 1, 1, 4, 1, 0, 0x0101, "66")]
        [InlineData(2, 1, 1, 4, 1, 0, 0x0001, "34")]
        public void PoolingReducesTheInput(int mode, int width, int height, int depth, int kernel, int shift, int ofmPrecision, string expected)
        {
            var platform = new Platform();
            EthosStream.Load(platform, 0x1000, "01FE0364");
            // 0x022 and 0x023 point at this 10-byte block and give its length.
            EthosStream.Load(platform, 0x2400, "01000000000100000001");   // bias 1 (40 bits), scale 1 (32 bits), shift 1
            // The output is a single pixel and channel in every case, so the kernel (0x120/0x121,
            // size minus one) and the input depth decide what gets reduced; shift travels as the
            // OFM scale parameter.
            var stream = new EthosStream().FeatureMaps(true, width, height, depth, 1, 1, 1, shift).Cmd1(0x022, 0x2400).Cmd1(0x023, 10)
                .Cmd0(0x114, ofmPrecision).Cmd0(0x120, kernel - 1).Cmd0(0x121, kernel - 1).Cmd0(0x005, mode).Cmd0(0x000, 1);
            Assert.Equal(0x00010022u, stream.Run(platform, Npu));
            Assert.Equal(expected, EthosStream.Dump(platform, 0x1200, 1));
        }

        [Fact]
        public void ConvolutionAppliesWeightsBiasAndScale()
        {
            var platform = new Platform();
            EthosStream.Load(platform, 0x1000, "01FE0364");
            // Only the first of the 256 weights is nonzero (2).
            var weights = WeightStream(256, 2);
            platform.Machine.SystemBus.WriteBytes(weights, 0x2000);
            // With per-channel scaling (0x114 = 0x0001), each output is 2x + 1: 1 gives 3, -2
            // gives -3 (FD), 3 gives 7, and 100 gives 201, which clips to 127.
            EthosStream.Load(platform, 0x2400, "01000000000100000000");   // bias 1 (40 bits), scale 1 (32 bits), shift 0
            var stream = new EthosStream().FeatureMaps(true, 2, 2, 1, 2, 2, 1).Cmd0(0x114, 0x0001)
                .Cmd1(0x020, 0x2000).Cmd1(0x021, (uint)weights.Length).Cmd1(0x022, 0x2400).Cmd1(0x023, 10)
                .Cmd0(0x002).Cmd0(0x000, 1);
            Assert.Equal(0x00010022u, stream.Run(platform, Npu));
            Assert.Equal("03FD077F", EthosStream.Dump(platform, 0x1200, 4));
        }

        [Fact]
        public void DepthwiseConvolutionUsesOneWeightPerChannel()
        {
            var platform = new Platform();
            // Pixel 0 holds channels 1 and 2 and pixel 1 holds 3 and 4. Weights 3 and -1 act on
            // channel 0 and channel 1, giving 3, -2, 9, -4, that is 03 FE 09 FC.
            EthosStream.Load(platform, 0x1000, "01020304");                 // 2 pixels x 2 channels
            var weights = WeightStream(32, 3, -1);
            platform.Machine.SystemBus.WriteBytes(weights, 0x2000);
            // No bias or scale block is given, so 0x114 = 0x0101 keeps bit 8 set and relies on the
            // OFM scale of 1 that FeatureMaps sets.
            var stream = new EthosStream().FeatureMaps(true, 2, 1, 2, 2, 1, 2).Cmd0(0x114, 0x0101).Cmd0(0x117, 7)
                .Cmd1(0x020, 0x2000).Cmd1(0x021, (uint)weights.Length).Cmd0(0x003).Cmd0(0x000, 1);
            Assert.Equal(0x00010022u, stream.Run(platform, Npu));
            Assert.Equal("03FE09FC", EthosStream.Dump(platform, 0x1200, 4));
        }

        [Fact]
        public void DmaCopiesMemory()
        {
            var platform = new Platform();
            EthosStream.Load(platform, 0x2000, "000102030405060708090A0B0C0D0E0F");
            // 0x130 and 0x131 take parameter 0, and the three payloads are source 0x2000,
            // destination 0x3000 and length 16. Opcodes 0x010 and 0x011 then come before the stop.
            var stream = new EthosStream(0x00000130, 0x00000131, 0x00004030, 0x00002000, 0x00004031, 0x00003000, 0x00004032, 0x00000010,
                0x00000010, 0x00000011, 0x00010000);
            Assert.Equal(0x00010022u, stream.Run(platform, Npu));
            Assert.Equal("000102030405060708090A0B0C0D0E0F", EthosStream.Dump(platform, 0x3000, 16));
        }

        [Fact]
        public void LookupTableLoadedByDmaMapsTheOutput()
        {
            var platform = new Platform();
            // Table entry v + 128 holds min(127, -v) for an int8 v, so the LUT negates: 1, -2, 3,
            // 100 map to -1, 2, -3, -100 (FF 02 FD 9C), and -128 would give 127.
            platform.Machine.SystemBus.WriteBytes(Enumerable.Range(-128, 256).Select(v => (byte)Math.Min(127, -v)).ToArray(), 0x4000);
            EthosStream.Load(platform, 0x1000, "01FE0364");
            // DMA 256 bytes into LUT slot 0 of the shared buffer (0xB800), then MAX 1x1 with ACTIVATION 0x10
            var stream = new EthosStream().Cmd0(0x130, 0).Cmd0(0x131, 0x100).Cmd1(0x030, 0x4000).Cmd1(0x031, 0xB800).Cmd1(0x032, 0x100).Cmd0(0x010)
                .FeatureMaps(true, 2, 2, 1, 2, 2, 1).Cmd0(0x114, 0x0101).Cmd0(0x125, 0x10).Cmd0(0x005, 0).Cmd0(0x000, 1);
            Assert.Equal(0x00010022u, stream.Run(platform, Npu));
            Assert.Equal("FF02FD9C", EthosStream.Dump(platform, 0x1200, 4));
        }

        // One slice without zero runs (ZDIV 6), escape-coded (WDIV 7) 4-bit values without a palette, then the end marker
        private static byte[] WeightStream(int count, params int[] weights)
        {
            // Fields go out LSB-first in the order listed: ZDIV 6 in 3 bits, then the weight count
            // minus one in 15 bits (at most 32768 weights), then WDIV 7, then five fixed fields.
            var fields = new List<(int Value, int Bits)> { (6, 3), (count - 1, 15), (7, 3), (0, 1), (1, 1), (0, 5), (0, 5), (2, 3) };
            // Missing weights are filled with 0. Each weight w is stored in 4 bits as 2w when w >=
            // 0 and as 1 - 2w when w < 0, so 2 becomes 4 and -1 becomes 3, and only -7..7 fit.
            fields.AddRange(Enumerable.Range(0, count).Select(i => i < weights.Length ? weights[i] : 0).Select(w => (w < 0 ? 1 - 2 * w : 2 * w, 4)));
            fields.Add((7, 3));
            // The size is 36 header bits plus 4 per weight plus 3 end bits, rounded up to whole
            // bytes: 256 weights need 1063 bits (133 bytes) and 32 weights need 167 bits (21
            // bytes).
            var bytes = new byte[(fields.Sum(f => f.Bits) + 7) / 8];
            var position = 0;
            foreach(var (value, bits) in fields)
            {
                for(var i = 0; i < bits; i++, position++)
                {
                    // Bit i of a field lands at bit position % 8 of byte position / 8, so fields
                    // run on across byte boundaries.
                    bytes[position / 8] |= (byte)(((value >> i) & 1) << (position % 8));
                }
            }
            return bytes;
        }

        private const string Npu = "ethosu55";
    }
}
