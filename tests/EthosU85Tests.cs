/*
 * Drives the NPU peripheral of a Platform by the name in Npu. EthosStream builds command streams,
 * runs them, loads input bytes and dumps output bytes as hex strings. Every test makes a fresh
 * Platform, so no register or memory state carries from one test to the next. The tests cover
 * constant ID registers, the STOP, IRQ and resume handshake, and parse errors that only a reset
 * write clears. They also cover elementwise operations with int8 clipping and rescaling, and
 * branches that depend on the flag a compare leaves.
 */
using Pelvito.Example;

namespace Pelvito.Tests
{
    public class EthosU85Tests
    {
        [Fact]
        public void IdentificationAndConfigurationRegistersReadTheirConstants()
        {
            // A fresh platform with no stream run must already return these three fixed values.
            var platform = new Platform();
            Assert.Equal(0x20008001u, platform.Read(Npu, 0x000));
            Assert.Equal(0x20000118u, platform.Read(Npu, 0x028));
            Assert.Equal(0x82u, platform.Read(Npu, 0xFE0));
        }

        [Fact]
        public void StopRaisesIrqAndTheNextCommandResumesAfterIt()
        {
            var platform = new Platform();
            // The first word stops the stream. Offset 0x018 then reads 4, and after the resume it
            // reads 12: the byte position after one word and after all three.
            Assert.Equal(0x00010002u, new EthosStream(0x00010000, 0x00040001, 0x00020000).Run(platform, Npu));
            Assert.Equal(4u, platform.Read(Npu, 0x018));
            Assert.True(platform.EthosU85.IRQ.IsSet);
            // Writing 2 to 0x008 only drops the IRQ line and leaves the stream stopped. The later
            // write of 1 resumes it from the word after the STOP.
            platform.Write(Npu, 0x008, 2);
            Assert.False(platform.EthosU85.IRQ.IsSet);
            platform.Write(Npu, 0x008, 1);
            Assert.Equal(0x00070022u, platform.Read(Npu, 0x004));
            Assert.Equal(12u, platform.Read(Npu, 0x018));
        }

        [Fact]
        public void UnknownOpcodeSetsParseErrorWithIrqUntilReset()
        {
            var platform = new Platform();
            // A single word the parser rejects ends the run with 0x12 and raises the IRQ.
            Assert.Equal(0x12u, new EthosStream(0x00000004).Run(platform, Npu));
            Assert.True(platform.EthosU85.IRQ.IsSet);
            // Clearing the IRQ does not clear the error. A stream that would otherwise just stop
            // still ends with 0x10, until 3 is written to 0x00C.
            platform.Write(Npu, 0x008, 2);
            Assert.Equal(0x10u, new EthosStream(0x00010000).Run(platform, Npu));
            // After that write, 0x004 reads 0 and 0x024 reads back the 3 written to 0x00C.
            platform.Write(Npu, 0x00C, 3);
            Assert.Equal(0u, platform.Read(Npu, 0x004));
            Assert.Equal(3u, platform.Read(Npu, 0x024));
        }

        [Fact]
        public void ElementwiseAddWritesTheClippedSum()
        {
            var platform = new Platform();
            // IFM goes to 0x1000 and IFM2 to 0x1100. The stream's pointer words 0x1000, 0x1100 and
            // 0x1200 name these two inputs and the output.
            EthosStream.Load(platform, 0x1000, "01FE0364");
            EthosStream.Load(platform, 0x1100, "0205F964");
            var stream = new EthosStream(
                0x00010105, 0x01010114, 0x00010185, 0x00000104, 0x0001010A, 0x0001010B, 0x0001018A, 0x0001018B, 0x00010111, 0x00010112, 0x00000113,
                0x0001011A, 0x0001011B, 0x00004000, 0x00001000, 0x00004004, 0x00000001, 0x00004005, 0x00000002, 0x00004080, 0x00001100, 0x00004084,
                0x00000001, 0x00004085, 0x00000002, 0x00004010, 0x00001200, 0x00004014, 0x00000001, 0x00004015, 0x00000002, 0x00004024, 0x00000001,
                0x00004025, 0x00000001, 0x00004026, 0x00000001, 0xFF800126, 0x007F0127, 0x00010006, 0x00010000);
            Assert.Equal(0x00010022u, stream.Run(platform, Npu));
            // Byte by byte as int8: 1+2=3, -2+5=3, 3+(-7)=-4 (0xFC), and 100+100=200, clipped to
            // 127 (0x7F).
            Assert.Equal("0303FC7F", EthosStream.Dump(platform, 0x1200, 4));
        }

        // int8 IFM and IFM2 (1 x 4), all scales 1, clipped to int8
        [Theory]
        [InlineData(0, "01FE0364", "0205F964", "02F6EB7F")]      // MUL
        [InlineData(2, "01FE0364", "0205F964", "FFF90A00")]      // SUB
        [InlineData(4, "01FE0364", "0205F964", "02050364")]      // MAX
        [InlineData(11, "07F96409", "0202FD09", "03FDDF01")]     // DIV truncates
        [InlineData(16, "01FE0364", "0205F964", "000000FF")]     // CMP_EQ
        [InlineData(17, "01FE0364", "0205F964", "FFFFFF00")]     // CMP_NE
        [InlineData(18, "01FE0364", "0205F964", "0000FFFF")]     // CMP_GE
        [InlineData(19, "01FE0364", "0205F964", "0000FF00")]     // CMP_GT
        [InlineData(33, "01FE0364", "0205F964", "00040164")]     // AND
        [InlineData(34, "01FE0364", "0205F964", "03FFFB64")]     // OR
        [InlineData(35, "01FE0364", "0205F964", "03FBFA00")]     // XOR
        [InlineData(42, "01FE0364", "0205F964", "01FA0200")]     // AND_NOT
        [InlineData(8, "FF010364", "00010102", "FF010219")]      // SHR, double symmetric rounding
        [InlineData(9, "FF010364", "00010100", "FF020664")]      // SHL keeps the sign of int8 results
        [InlineData(10, "FF010364", "01010102", "7F000119")]     // LSR on the 8-bit pattern
        [InlineData(6, "01FB8064", "00000000", "01057F64")]      // ABS
        [InlineData(7, "01FF0064", "00000000", "1F002019")]      // CLZ of the 32-bit value
        [InlineData(36, "F001030F", "00000000", "0FFEFCF0")]     // NOT
        public void ElementwiseOperationsComputeTheirResults(int mode, string ifm, string ifm2, string expected)
        {
            var platform = new Platform();
            EthosStream.Load(platform, 0x1000, ifm);
            EthosStream.Load(platform, 0x1100, ifm2);
            // Only the 0x006 parameter changes between rows; it takes the mode from InlineData.
            // The final Cmd0(0x000, 1) is the STOP 1 whose parameter shows in the upper half of
            // 0x00010022.
            var stream = new EthosStream().FeatureMaps(false, 4, 1, 1, 4, 1, 1).Cmd0(0x114, 0x0101).Cmd0(0x006, mode).Cmd0(0x000, 1);
            Assert.Equal(0x00010022u, stream.Run(platform, Npu));
            // MUL traced: 1*2=2, -2*5=-10 (0xF6), 3*-7=-21 (0xEB), 100*100 clipped to 127 (0x7F).
            // DIV traced: 7/2=3, -7/2=-3 (0xFD), 100/-3=-33 (0xDF), 9/9=1.
            Assert.Equal(expected, EthosStream.Dump(platform, 0x1200, 4));
        }

        // OFM_SCALE parameter: shift [5:0], dbl_rnd [10:6] (0 = position 30), round mode [15:13]
        [Theory]
        [InlineData(0, 0, 1, "0505", "08F8")]    // double symmetric: 15 >> 1 = 8, -15 >> 1 = -8
        [InlineData(1, 0, 1, "0505", "08F9")]    // natural
        [InlineData(2, 0, 1, "0505", "08F9")]    // double asymmetric
        [InlineData(3, 0, 1, "0505", "08F8")]    // symmetric
        [InlineData(4, 0, 1, "0505", "07F9")]    // truncate towards zero
        [InlineData(5, 0, 1, "0505", "07F8")]    // truncate towards minus infinity
        [InlineData(0, 1, 3, "0101", "01FF")]    // first rounding at bit 1: 3 -> 1 -> 1, -3 -> -1 -> -1
        [InlineData(0, 0, 3, "0101", "0000")]    // 3 >> 3 rounded once
        public void MultiplyIsRescaledWithTheRoundingMode(int roundingMode, int doubleRound, int shift, string ifm2, string expected)
        {
            var platform = new Platform();
            EthosStream.Load(platform, 0x1000, "03FD");
            EthosStream.Load(platform, 0x1100, ifm2);
            // The fields pack as in the comment above. Rounding mode 4, dbl_rnd 0 and shift 1 give
            // 1 | 0 << 6 | 4 << 13 = 0x8001. Then 3*5=15 and -3*5=-15, shifted by 1 and truncated
            // towards zero, give 7 and -7 (07F9).
            var stream = new EthosStream().FeatureMaps(false, 2, 1, 1, 2, 1, 1, shift | doubleRound << 6 | roundingMode << 13)
                .Cmd0(0x114, 0x0101).Cmd0(0x006, 0).Cmd0(0x000, 1);
            Assert.Equal(0x00010022u, stream.Run(platform, Npu));
            Assert.Equal(expected, EthosStream.Dump(platform, 0x1200, 2));
        }

        [Fact]
        public void BranchFollowsTheConditionFlag()
        {
            // unconditional branch over IRQ 2 to STOP 1
            var platform = new Platform();
            // The second word, 12, is an absolute byte offset in the stream. It lands on the STOP
            // word at byte 12 and skips the IRQ word at byte 8.
            Assert.Equal(0x00010022u, new EthosStream(0x00004100, 12, 0x00020001, 0x00010000).Run(platform, Npu));
            // conditional with the flag clear: falls through to IRQ 2
            platform = new Platform();
            // Bit 16 of the first word makes the branch conditional. With the flag at 0 it falls
            // through, and the end value differs from the taken branch.
            Assert.Equal(0x00030022u, new EthosStream(0x00014100, 12, 0x00020001, 0x00010000).Run(platform, Npu));
            Assert.Equal(0u, platform.Read(Npu, 0x030));
            // a 1x1x1 CMP_EQ of equal values sets the flag; the conditional branch is taken
            platform = new Platform();
            EthosStream.Load(platform, 0x1000, "05");
            EthosStream.Load(platform, 0x1100, "05");
            var stream = new EthosStream().FeatureMaps(false, 1, 1, 1, 1, 1, 1).Cmd0(0x114, 0x0101).Cmd0(0x006, 16);
            // stream.Bytes is read before Cmd1 appends its two words. Bytes + 12 therefore skips
            // the branch's own 8 bytes and the 4-byte IRQ word and targets the STOP word.
            stream.Cmd1(0x100, (uint)stream.Bytes + 12, 1).Cmd0(0x001, 2).Cmd0(0x000, 1);
            Assert.Equal(0x00010022u, stream.Run(platform, Npu));
            // Offset 0x030 exposes the condition flag. The equal compare left it at 1; in the
            // fall-through case above it stayed 0.
            Assert.Equal(1u, platform.Read(Npu, 0x030));
        }

        /// <summary>
        /// Peripheral name passed to every Read, Write and Run in this class.
        /// </summary>
        private const string Npu = "ethosu85";
    }
}
