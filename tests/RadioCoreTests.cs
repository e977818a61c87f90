/*
 * Exercises the register blocks of the radio model reached as p.Radio, each addressed by block
 * name through a Platform. Offsets 0x1000 and 0x2000 above a register select its SET and CLR
 * aliases, and 0x3000 its toggle alias. The tests cover those aliases, every interrupt line as the
 * AND of a flag register and its enable register, and the portal power-up handshake. They also
 * cover per-block message registers and synthesizer commands. Each test starts from a new
 * Platform.
 */
using System;
using Pelvito.Example;
using Pelvito.Renode.Core;
using Pelvito.Renode.Peripherals.Wireless;

namespace Pelvito.Tests
{
    public class RadioCoreTests
    {
        [Fact]
        public void AliasWritesAndEveryIrqLineFollowFlagAndEnable()
        {
            var p = new Platform();
            // The plain write sets 0xF0. SET then ORs in 0x0F to give 0xFF, CLR removes 0xF0 to
            // leave 0x0F, and TGL with 0xFF flips that to 0xF0.
            p.Write("hostportal", 0x14, 0xF0);
            p.Write("hostportal", 0x1014, 0x0F);                  // SET
            Assert.Equal(0xFFu, p.Read("hostportal", 0x14));
            p.Write("hostportal", 0x2014, 0xF0);                  // CLR
            Assert.Equal(0x0Fu, p.Read("hostportal", 0x2014));    // alias reads the register
            p.Write("hostportal", 0x3014, 0xFF);                  // TGL
            Assert.Equal(0xF0u, p.Read("hostportal", 0x14));

            // Each row names a block, the offsets of a flag register and its enable register, one
            // bit to drive, and the line they feed. Several rows share a line, such as the two
            // pairs feeding ProtocolTimerIRQ.
            var lines = new (string Block, long Flags, long Enables, uint Bit, Func<SiLabs_xG301_LPW, GPIO> Line)[]
            {
                ("protimer", 0x74, 0x78, 1, r => r.ProtocolTimerIRQ), ("protimer", 0x7C, 0x80, 1, r => r.ProtocolTimerIRQ),
                ("protimer", 0xA0, 0xA4, 1, r => r.ProtocolTimerSeqIRQ), ("protimer", 0xA8, 0xAC, 1, r => r.ProtocolTimerSeqIRQ),
                ("rac", 0x1C, 0x20, 1, r => r.RadioControllerIRQ), ("rac", 0x28, 0x2C, 1, r => r.RadioControllerSeqIRQ),
                ("rac", 0x44, 0x48, 1u << 16, r => r.RadioControllerSeqIRQ),
                ("synth", 0x08, 0x0C, 4, r => r.SynthesizerIRQ), ("synth", 0x10, 0x14, 4, r => r.SynthesizerSeqIRQ),
                ("frc", 0x68, 0x6C, 0x10, r => r.FrameControllerIRQ), ("frc", 0xB4, 0xB8, 0x10, r => r.FrameControllerSeqIRQ),
                ("modem", 0x08, 0x10, 1, r => r.ModemIRQ), ("modem", 0x0C, 0x14, 1, r => r.ModemIRQ),
                ("modem", 0x18, 0x20, 1, r => r.ModemSeqIRQ), ("modem", 0x1C, 0x24, 1, r => r.ModemSeqIRQ),
                ("agc", 0x48, 0x4C, 1, r => r.AutomaticGainControlIRQ), ("agc", 0xC0, 0xC4, 1, r => r.AutomaticGainControlSeqIRQ),
                ("hostportal", 0x0C, 0x10, 1, r => r.HostPortalIRQ), ("lpw0portal", 0x0C, 0x10, 1, r => r.Lpw0PortalIRQ),
                ("rfmailbox", 0x10, 0x14, 1, r => r.RfMailboxIRQ), ("fswmailbox", 0x10, 0x14, 1, r => r.FswMailboxIRQ),
            };
            // Per row: set the flag with the enable clear, then the enable, then clear the flag,
            // then the enable. Each row thus leaves both registers as it found them, so a later
            // row on the same line starts from a low line.
            foreach(var (block, flags, enables, bit, line) in lines)
            {
                p.Write(block, 0x1000 + flags, bit);
                Assert.False(line(p.Radio).IsSet, $"{block} 0x{flags:X} without enable");
                p.Write(block, 0x1000 + enables, bit);
                Assert.True(line(p.Radio).IsSet, $"{block} 0x{flags:X}");
                p.Write(block, 0x2000 + flags, bit);
                Assert.False(line(p.Radio).IsSet, $"{block} 0x{flags:X} cleared");
                p.Write(block, 0x2000 + enables, bit);
            }
        }

        [Fact]
        public void PortalPowerUpRequestIsAcknowledged()
        {
            var p = new Platform();
            foreach(var portal in new[] { "hostportal", "lpw0portal" })
            {
                // Writing 1 to 0x04 is the power-up request. 0x04 reads it back, and 0x08
                // acknowledges it at once and follows it back to 0.
                p.Write(portal, 0x04, 1);
                Assert.Equal(1u, p.Read(portal, 0x04));
                Assert.Equal(1u, p.Read(portal, 0x08));
                p.Write(portal, 0x04, 0);
                Assert.Equal(0u, p.Read(portal, 0x08));
                // The request is left at 1, so the checks after Reset show that Reset alone drops
                // both acknowledgements.
                p.Write(portal, 0x04, 1);
            }
            p.Radio.Reset();
            Assert.Equal(0u, p.Read("hostportal", 0x08));
            Assert.Equal(0u, p.Read("lpw0portal", 0x08));
        }

        [Fact]
        public void PortalMessagesAndInterrupts()
        {
            var p = new Platform();
            // Each portal keeps its own message registers. The host portal's 0x14 value does not
            // show at the lpw0 portal's 0x14.
            p.Write("hostportal", 0x14, 0x12345678);
            p.Write("lpw0portal", 0x30, 0x9ABCDEF0);
            Assert.Equal(0x12345678u, p.Read("hostportal", 0x14));
            Assert.Equal(0x9ABCDEF0u, p.Read("lpw0portal", 0x30));
            Assert.Equal(0u, p.Read("lpw0portal", 0x14));

            // Flag bit 3 alone leaves the line low, and the enable raises it. On the host portal
            // the enable is written first, and the line still rises once the flag is set.
            p.Write("lpw0portal", 0x0C, 8);
            Assert.False(p.Radio.Lpw0PortalIRQ.IsSet);
            p.Write("lpw0portal", 0x10, 8);
            Assert.True(p.Radio.Lpw0PortalIRQ.IsSet);
            Assert.False(p.Radio.HostPortalIRQ.IsSet);
            p.Write("hostportal", 0x10, 0x80000000);
            p.Write("hostportal", 0x0C, 0x80000000);
            Assert.True(p.Radio.HostPortalIRQ.IsSet);
            // A plain write of 0 clears the lpw0 flags and drops only that portal's line.
            p.Write("lpw0portal", 0x0C, 0);
            Assert.False(p.Radio.Lpw0PortalIRQ.IsSet);
            Assert.True(p.Radio.HostPortalIRQ.IsSet);
        }

        [Fact]
        public void MailboxesInterruptIndependently()
        {
            var p = new Platform();
            p.Write("rfmailbox", 0x0C, 0xA5A5A5A5);
            p.Write("fswmailbox", 0x0C, 0x5A5A5A5A);
            Assert.Equal(0xA5A5A5A5u, p.Read("rfmailbox", 0x0C));
            Assert.Equal(0x5A5A5A5Au, p.Read("fswmailbox", 0x0C));

            // With flag and enable bit 0 set, RfMailboxIRQ rises while FswMailboxIRQ stays low.
            p.Write("rfmailbox", 0x14, 1);
            p.Write("rfmailbox", 0x10, 1);
            Assert.True(p.Radio.RfMailboxIRQ.IsSet);
            Assert.False(p.Radio.FswMailboxIRQ.IsSet);
            p.Write("fswmailbox", 0x14, 2);
            p.Write("fswmailbox", 0x10, 1);
            Assert.False(p.Radio.FswMailboxIRQ.IsSet);            // flag and enable on different bits
            // SET adds flag bit 1 to the bit 0 already written, which matches enable bit 2 and
            // raises the line.
            p.Write("fswmailbox", 0x1010, 2);
            Assert.True(p.Radio.FswMailboxIRQ.IsSet);
            // Clearing the RF flag through its CLR alias leaves the other mailbox's line high.
            p.Write("rfmailbox", 0x2010, 1);
            Assert.False(p.Radio.RfMailboxIRQ.IsSet);
            Assert.True(p.Radio.FswMailboxIRQ.IsSet);
        }

        [Fact]
        public void SynthesizerStartStopAndIfEnable()
        {
            var p = new Platform();
            // 0x24 takes commands and the status at 0x20 is masked to bits 1 and 2. Command 1 sets
            // bit 2 and command 2 clears it; command 4 sets bit 1 and command 8 clears it.
            p.Write("synth", 0x24, 1);
            Assert.Equal(4u, p.Read("synth", 0x20) & 6);
            p.Write("synth", 0x24, 2);
            Assert.Equal(0u, p.Read("synth", 0x20) & 6);
            p.Write("synth", 0x24, 4);
            Assert.Equal(2u, p.Read("synth", 0x20) & 6);
            p.Write("synth", 0x24, 8);
            Assert.Equal(0u, p.Read("synth", 0x20) & 6);
        }

        [Fact]
        public void SynthesizerCalibrationRaisesInterrupt()
        {
            var p = new Platform();
            // Only the 0x0C enable is set. The calibration command 0x10 shows bit 2 in both 0x08
            // and 0x10, but only SynthesizerIRQ rises, because the sequencer enable at 0x14 stays
            // clear.
            p.Write("synth", 0x0C, 4);
            Assert.False(p.Radio.SynthesizerIRQ.IsSet);
            p.Write("synth", 0x24, 0x10);
            Assert.Equal(4u, p.Read("synth", 0x08));
            Assert.Equal(4u, p.Read("synth", 0x10));
            Assert.True(p.Radio.SynthesizerIRQ.IsSet);
            Assert.False(p.Radio.SynthesizerSeqIRQ.IsSet);
        }
    }
}
