/*
 * Checks the AGC RSSI measurement and clear-channel decision and the modem's frame flags in the
 * radio model. The test sets the measured levels through ChannelRssi and RxFrameRssi on p.Radio.
 * ReceiveOneFrame enables RX, waits out the warm-up and injects one frame. The frame tests
 * therefore start after a completed receive, with the latched RSSI and modem flags in place.
 */
using Pelvito.Example;

namespace Pelvito.Tests
{
    public class RadioModemTests
    {
        [Fact]
        public void RssiMeasurementSetsCcaAgainstThreshold()
        {
            var p = new Platform();
            // RSSI reads as signed dBm in bits 8-15: -128 is 0x8000, -60 is 0xC400, -90 is 0xA600
            // and -52 is 0xCC00.
            Assert.Equal(0x8000u, p.Read("agc", 0x18));          // no measurement yet: -128 dBm
            p.Write("agc", 0x24, 0x13B5);                         // CCATHRSH -75 dBm
            p.Write("agc", 0x4C, 0x4);                            // IEN CCA

            p.Radio.ChannelRssi = -60;
            // Each write of 1 to 0x50 takes one measurement from ChannelRssi. -60 is above the -75
            // threshold, so CCA is flagged, the channel reads busy and the enabled CCA bit raises
            // the line.
            p.Write("agc", 0x50, 1);
            Assert.Equal(0xC400u, p.Read("agc", 0x18));
            Assert.Equal(0x25u, p.Read("agc", 0x48));             // RSSIVALID, CCA, RSSIDONE
            Assert.Equal(0x25u, p.Read("agc", 0xC0));
            Assert.Equal(0x400u, p.Read("agc", 0x08) & 0x400);    // channel busy
            Assert.Equal(0x8000u, p.Read("modem", 0x2C) & 0x8000); // MODEM STATUS2 CCA detected
            Assert.True(p.Radio.AutomaticGainControlIRQ.IsSet);

            // All flags are cleared first, so 0x48 shows only the second measurement. -90 is below
            // the threshold and gives CCANODET (bit 12) instead of CCA, so the line stays low.
            p.Write("agc", 0x2048, 0xFFFFFFFF);
            p.Radio.ChannelRssi = -90;
            p.Write("agc", 0x50, 1);
            Assert.Equal(0xA600u, p.Read("agc", 0x18));
            Assert.Equal(0x1021u, p.Read("agc", 0x48));           // RSSIVALID, RSSIDONE, CCANODET
            Assert.Equal(0u, p.Read("agc", 0x08) & 0x400);
            Assert.Equal(0u, p.Read("modem", 0x2C) & 0x8000);
            Assert.False(p.Radio.AutomaticGainControlIRQ.IsSet);
        }

        [Fact]
        public void ReceivedFrameLatchesFrameRssi()
        {
            var p = ReceiveOneFrame();
            // The frame's -52 dBm is latched at 0x1C and also shows at 0x18; Reset puts both back
            // to -128.
            Assert.Equal(0xCC00u, p.Read("agc", 0x1C));           // -52 dBm
            Assert.Equal(0xCC00u, p.Read("agc", 0x18));

            p.Radio.Reset();
            Assert.Equal(0x8000u, p.Read("agc", 0x1C));
            Assert.Equal(0x8000u, p.Read("agc", 0x18));
        }

        [Fact]
        public void ReceivedFrameSetsSyncDetectedAndModemIrq()
        {
            var p = ReceiveOneFrame();
            // 0x607 masks the three TX flags and the two RX detect flags, so 0x600 means both RX
            // flags are set and no TX flag.
            Assert.Equal(0x600u, p.Read("modem", 0x08) & 0x607);  // RXPREDET, RXFRAMEDET0; no TX flags
            Assert.Equal(0x600u, p.Read("modem", 0x18) & 0x607);
            Assert.True(p.Radio.ModemIRQ.IsSet);
            Assert.Equal(3u, p.Read("modem", 0x28) & 7);          // back in frame search

            // RXFRAMEDET0 is the only enabled flag, so clearing it through the CLR alias drops
            // ModemIRQ.
            p.Write("modem", 0x2008, 0x400);
            Assert.False(p.Radio.ModemIRQ.IsSet);
        }

        [Fact]
        public void AirTimeFollowsPreambleLength()
        {
            var p = new Platform();
            byte[] sent = null;
            p.Radio.FrameSent += (_, frame) => sent = frame;
            p.Write("crc", 0x08, 0x4);
            p.Write("frc", 0x0C, 0x00107001);
            p.Write("frc", 0xD8, 0x03020105);
            // This matches the frame staging in the protimer tests except for the preamble, which
            // here gives 16 x 2 = 32 bits.
            p.Write("modem", 0x84, 0x00100010);                   // 16 preamble bases of 2 bits
            p.Write("modem", 0x60, 0xF);                          // 16 sync bits
            p.Write("modem", 0x10, 0x1);                          // IEN TXFRAMESENT
            p.Write("rac", 0x10, 1);

            // TX warm-up is 100 us, so by 101 us the six-byte frame is out and the TX preamble and
            // sync flags are set.
            p.Advance(101);
            Assert.Equal(6, sent.Length);
            Assert.Equal(0x6u, p.Read("modem", 0x08) & 0x7);      // TXPRESENT, TXSYNCSENT
            Assert.Equal(0u, p.Read("modem", 0x28) & 7);          // demodulator off while sending
            p.Advance(382);                                       // (32 + 16 + 48) bits at 250 kbit/s = 384 us
            Assert.False(p.Radio.ModemIRQ.IsSet);
            // Warm-up plus 384 us of air time puts TXFRAMESENT at 484 us. That falls between the
            // 483 us and 485 us checks.
            p.Advance(2);
            Assert.Equal(0x7u, p.Read("modem", 0x08) & 0x7);
            Assert.True(p.Radio.ModemIRQ.IsSet);
        }

        /// <summary>
        /// Only the RXFRAMEDET0 enable is set, so ModemIRQ reflects that flag alone. The 100 us
        /// advance ends RX warm-up so the receiver is searching when the frame arrives. The first
        /// assertion pins the frame RSSI at -128 dBm before any frame.
        /// </summary>
        private static Platform ReceiveOneFrame()
        {
            var p = new Platform();
            Assert.Equal(0x8000u, p.Read("agc", 0x1C));
            p.Write("modem", 0x10, 0x400);                        // IEN RXFRAMEDET0
            p.Write("rac", 0x08, 1);
            p.Advance(100);
            p.Radio.RxFrameRssi = -52;
            p.Radio.ReceiveFrame(new byte[] { 0x07, 0x41, 0x88, 0x01, 0xAA, 0xBB, 0x12, 0x34 }, null);
            return p;
        }
    }
}
