/*
 * Tests the radio model's RAC state machine and FRC framing. It covers a staged frame sent with
 * CRC after warm-up, received frames stored in the packet buffer, and frames dropped while not
 * searching. It also covers TX and RX disable and force-state commands, CRC width and byte order,
 * fixed and dynamic lengths, and the RAC interrupt and handshakes. Each test has its own platform
 * and sent list. RacState reads the state from bits 24-27 of rac 0x0C. Rac 0xB0 keeps the state
 * last left in its low nibble, with earlier ones in higher nibbles.
 */
using System;
using System.Collections.Generic;
using Pelvito.Example;
using Pelvito.Renode.Peripherals.Wireless;
using State = Pelvito.Renode.Peripherals.Wireless.SiLabs_xG301_LPW.RAC_State;

namespace Pelvito.Tests
{
    // RAC state machine and FRC framing of the xG301 radio
    public class RadioTxRxTests
    {
        private static readonly byte[] RxFrame = Convert.FromHexString("07418801AABB1234");

        private readonly Platform platform = new Platform();
        private readonly List<byte[]> sent = new List<byte[]>();

        public RadioTxRxTests()
        {
            platform.Radio.FrameSent += (radio, frame) => sent.Add(frame);
        }

        private State RacState => (State)((platform.Read("rac", 0x0C) >> 24) & 0xF);

        private uint FrcFlags => platform.Read("frc", 0x68);

        /// <summary>
        /// FRAMELENGTH n sends n + 1 data bytes. With 3 they are 05 01 02 03, the word at frc 0xD8
        /// in little-endian order, followed by the CRC.
        /// </summary>
        private void StageFixedLengthFrame(uint crcControl, uint frameLength)
        {
            platform.Write("crc", 0x08, crcControl);
            platform.Write("frc", 0x0C, 0);               // DFLMODE Disable: FRAMELENGTH + 1 data bytes
            platform.Write("frc", 0x20, frameLength);
            platform.Write("frc", 0xD8, 0x03020105);
        }

        /// <summary>
        /// RX warm-up takes 100 us, after which the receiver is searching.
        /// </summary>
        private void EnterRxSearch()
        {
            platform.Write("rac", 0x08, 1);
            platform.Advance(100);
        }

        [Fact]
        public void TransmitsStagedFrameWithCrcAfterWarmUpThenSetsTxDoneAfterAirTime()
        {
            platform.Write("crc", 0x08, 0x4);                 // 16-bit CRC
            platform.Write("frc", 0x0C, 0x00107001);          // SingleByte length at 0, DFLBITS 7, length includes CRC
            platform.Write("frc", 0xD8, 0x03020105);
            platform.Write("modem", 0x84, 0x00080030);
            platform.Write("modem", 0x60, 0x7);
            platform.Write("frc", 0x6C, 0x1);

            // The TX enable moves to TxWarm at once; the frame goes out at 100 us, not at 99 us.
            platform.Write("rac", 0x10, 1);
            Assert.Equal(State.TxWarm, RacState);
            platform.Advance(99);
            Assert.Empty(sent);
            platform.Advance(1);
            // The length byte 5 counts the three data bytes plus the 2-byte CRC included by the
            // length setting, so six bytes go out: 05 01 02 03 A0 35.
            Assert.Equal(Convert.FromHexString("05010203A035"), Assert.Single(sent));
            Assert.Equal(State.Tx, RacState);
            Assert.Equal(6u, platform.Read("frc", 0x90));
            Assert.Equal(6u, platform.Read("frc", 0x1C));

            // TX-done comes 352 us after the frame leaves (452 us in all). With no RX enabled, the
            // state then drops to Off.
            platform.Advance(351);
            Assert.Equal(0u, FrcFlags & 0x3);
            platform.Advance(1);
            Assert.Equal(0x3u, FrcFlags & 0x3);
            Assert.True(platform.Radio.FrameControllerIRQ.IsSet);
            Assert.Equal(State.Off, RacState);
            Assert.Equal(0x089Au, platform.Read("rac", 0xB0));    // current OFF; previous TXPD, TX, TXWARM
        }

        [Fact]
        public void ReceivedFrameIsStoredWithLengthAndRssiAndRaisesRxDone()
        {
            EnterRxSearch();
            Assert.Equal(State.RxSearch, RacState);
            // FRC enable bit 4 makes the RX-done flag raise FrameControllerIRQ.
            platform.Write("frc", 0x6C, 0x10);

            platform.Radio.ReceiveFrame(RxFrame, null);

            // Buffer words read little-endian: bytes 07 41 88 01 read as 0x01884107, the next four
            // as 0x3412BBAA, and the word after the frame reads 0.
            Assert.Equal(0x01884107u, platform.Read("frc", 0xD8));
            Assert.Equal(0x3412BBAAu, platform.Read("frc", 0xDC));
            Assert.Equal(0u, platform.Read("frc", 0xE0));
            Assert.Equal(8u, platform.Read("frc", 0xD4));
            Assert.Equal(8u, platform.Read("frc", 0x90));
            Assert.Equal(0x10u, FrcFlags & 0x10);
            Assert.True(platform.Radio.FrameControllerIRQ.IsSet);
            Assert.Equal(0xD800u, platform.Read("agc", 0x1C));
            Assert.Equal(State.RxSearch, RacState);
            // After the frame the state returns to RxSearch; Rx2Rx is the state last left.
            Assert.Equal(State.Rx2Rx, (State)(platform.Read("rac", 0xB0) & 0xF));
        }

        [Fact]
        public void FrameArrivingWhileReceiverIsNotSearchingIsDropped()
        {
            // One frame arrives with the receiver off and one at 99 us, 1 us before warm-up ends.
            // Neither sets a flag, a length or a buffer byte.
            platform.Radio.ReceiveFrame(RxFrame, null);                 // receiver off
            platform.Write("rac", 0x08, 1);
            platform.Advance(99);
            platform.Radio.ReceiveFrame(RxFrame, null);                 // still warming up

            Assert.Equal(State.RxWarm, RacState);
            Assert.Equal(0u, FrcFlags);
            Assert.Equal(0u, platform.Read("frc", 0x90));
            Assert.Equal(0u, platform.Read("frc", 0xD8));
        }

        [Fact]
        public void TxDisabledDuringWarmUpOrForceDisabledSendsNothing()
        {
            StageFixedLengthFrame(0x4, 3);
            platform.Write("rac", 0x10, 1);
            platform.Advance(50);
            // TXDIS during warm-up returns to Off and clears both enable status bits 30 and 31.
            platform.Write("rac", 0x10, 1 << 5);               // TXDIS
            Assert.Equal(State.Off, RacState);
            Assert.Equal(0u, platform.Read("rac", 0x0C) >> 30);  // TXENS, RXENS
            // TX enable followed by CLEARTXEN also ends in Off, and no frame goes out in the next
            // 1000 us.
            platform.Write("rac", 0x10, 1);
            platform.Write("rac", 0x10, 1 << 3);               // CLEARTXEN
            Assert.Equal(State.Off, RacState);
            platform.Advance(1000);
            Assert.Empty(sent);

            // While FORCEDISABLE at rac 0x14 is set, the TX and RX enables leave the state Off.
            // Writing 0 applies the RX enable written meanwhile at once.
            platform.Write("rac", 0x14, 1);                    // FORCEDISABLE
            platform.Write("rac", 0x10, 1);
            platform.Write("rac", 0x08, 1);
            platform.Advance(1000);
            Assert.Empty(sent);
            Assert.Equal(State.Off, RacState);

            platform.Write("rac", 0x14, 0);                    // released: the pending RX enable applies
            Assert.Equal(State.RxWarm, RacState);
        }

        [Fact]
        public void RxCalibrationEnablesRxAndRxDisableLeavesIt()
        {
            // RXCAL acts as an RX enable: after 100 us the receiver searches, and RXENS (bit 31)
            // is set.
            platform.Write("rac", 0x10, 1 << 7);               // RXCAL
            platform.Advance(100);
            Assert.Equal(State.RxSearch, RacState);
            Assert.Equal(1u, platform.Read("rac", 0x0C) >> 31);  // RXENS

            // RXDIS goes straight to Off, leaving RxPowerDown as the state last left.
            platform.Write("rac", 0x10, 1 << 8);               // RXDIS
            Assert.Equal(State.Off, RacState);
            Assert.Equal(State.RxPowerDown, (State)(platform.Read("rac", 0xB0) & 0xF));
            Assert.Equal(0u, platform.Read("rac", 0x0C) >> 31);
        }

        [Fact]
        public void ForceStateMovesTheStateMachine()
        {
            StageFixedLengthFrame(0x4, 3);
            EnterRxSearch();

            // Writing a state to rac 0x18 forces it. Off clears bit 19 of rac 0x0C; forcing
            // RxFrame while RX is enabled lands in RxSearch.
            platform.Write("rac", 0x18, (uint)State.Off);
            Assert.Equal(State.Off, RacState);
            Assert.Equal(0u, platform.Read("rac", 0x0C) & (1 << 19));
            platform.Write("rac", 0x18, (uint)State.RxFrame);
            Assert.Equal(State.RxSearch, RacState);

            platform.Write("rac", 0x18, (uint)State.Tx);       // requests a TX: warm-up first
            Assert.Equal(State.TxWarm, RacState);
            platform.Advance(100);
            Assert.Single(sent);
            platform.Advance(1000);
            Assert.Equal(State.RxSearch, RacState);             // RX still enabled after the TX
            Assert.Equal(0x3u, FrcFlags & 0x3);
        }

        /// <summary>
        /// Every case sends the same four data bytes, so only the CRC differs. 0x4C adds byte
        /// reversal to the 32-bit setting 0x0C, and the same CRC bytes appear in reverse order.
        /// </summary>
        [Theory]
        [InlineData(0x00u, "0501020306")]               // CRC-8
        [InlineData(0x08u, "050102035CE171")]           // CRC-24/BLE
        [InlineData(0x0Cu, "05010203217667BC")]         // CRC-32
        [InlineData(0x4Cu, "05010203BC677621")]         // CRC-32, byte reverse
        public void CrcWidthAndByteOrderFollowCrcControl(uint crcControl, string expected)
        {
            StageFixedLengthFrame(crcControl, 3);
            platform.Write("rac", 0x10, 1);
            platform.Advance(100);

            Assert.Equal(Convert.FromHexString(expected), Assert.Single(sent));
        }

        [Fact]
        public void FixedLengthFrameIsSentAndTooLongFrameUnderflows()
        {
            StageFixedLengthFrame(0x4, 3);
            platform.Write("rac", 0x10, 1);
            // First frame: 4 data bytes plus a 16-bit CRC make 6 bytes.
            platform.Advance(1000);
            Assert.Equal(6, Assert.Single(sent).Length);
            Assert.Equal(6u, platform.Read("frc", 0x90));
            // All FRC flags are cleared through the CLR alias, so the check below sees only the
            // second attempt.
            platform.Write("frc", 0x2068, 0xFFFFFFFF);

            platform.Write("frc", 0x20, 48);                   // 49 data bytes do not fit the 48-byte buffer
            platform.Write("rac", 0x10, 1);
            platform.Advance(1000);
            Assert.Single(sent);
            Assert.Equal(0x8u, FrcFlags);                      // TXUF only, no TX-done
            Assert.Equal(State.Off, RacState);
        }

        [Fact]
        public void DynamicLengthIsReadFromTheLengthField()
        {
            platform.Write("crc", 0x08, 0x4);
            platform.Write("frc", 0x0C, 0x00000113);           // DualByteLsbFirst, DFLSHIFT 1, DFLOFFSET 1, CRC not included
            platform.Write("frc", 0x24, 1);                    // length field at byte 1
            platform.Write("frc", 0xD8, 0x00000600);           // raw 6 >> 1 = 3
            platform.Write("rac", 0x10, 1);
            platform.Advance(100);

            // The expected 8 bytes are the sum written in the assertion; the final 2 is the 16-bit
            // CRC that this length field does not include.
            Assert.Equal(1 + 3 + 1 + 1 + 2, Assert.Single(sent).Length);
        }

        [Fact]
        public void PacketBufferCountAndThreshold()
        {
            // Frc 0xD0 holds the threshold from bit 12 and the enable at bit 24. With 8 bytes
            // stored, threshold 9 sets only flag bit 20; threshold 4 adds bit 21.
            platform.Write("frc", 0xD0, 0x01009000);           // threshold 9, enabled
            EnterRxSearch();
            platform.Radio.ReceiveFrame(RxFrame, null);
            Assert.Equal(8u, platform.Read("frc", 0xD4));
            Assert.Equal(1u << 20, FrcFlags & (3u << 20));

            platform.Write("frc", 0xD0, 0x01004000);           // threshold 4 against the count of 8
            Assert.Equal(3u << 20, FrcFlags & (3u << 20));

            // The low bits of 0xD0 set where capture starts. From byte 4 only the last four bytes
            // are stored, so the count is 4 and the first word is the frame's second word.
            platform.Write("frc", 0xD0, 0x01000004);           // capture from byte 4
            platform.Radio.ReceiveFrame(RxFrame, null);
            Assert.Equal(4u, platform.Read("frc", 0xD4));
            Assert.Equal(0x3412BBAAu, platform.Read("frc", 0xD8));
        }

        [Fact]
        public void RxAbortResetsTheDemodulatorAndKeepsTheState()
        {
            EnterRxSearch();
            // Writing 1 to frc 0x2C aborts reception without leaving RX: the modem goes back to
            // frame search and the RAC state is unchanged.
            platform.Write("frc", 0x2C, 1);

            Assert.Equal(0u, platform.Read("frc", 0x08) & (1 << 6));
            Assert.Equal(3u, platform.Read("modem", 0x28) & 0x7);
            Assert.Equal(State.RxSearch, RacState);
        }

        [Fact]
        public void StateChangesRaiseTheRacInterrupt()
        {
            // Each state change sets RAC flag bit 0, enabled at 0x20. The RX enable raises the
            // line, and once it is cleared the end of warm-up raises it again.
            platform.Write("rac", 0x20, 1);
            platform.Write("rac", 0x08, 1);
            Assert.True(platform.Radio.RadioControllerIRQ.IsSet);
            platform.Write("rac", 0x201C, 1);
            Assert.False(platform.Radio.RadioControllerIRQ.IsSet);

            platform.Advance(100);
            Assert.True(platform.Radio.RadioControllerIRQ.IsSet);
            platform.Write("rac", 0x201C, 1);
            // Disabling RX passes through RXPD to Off, and the low three nibbles of 0xB0 then
            // record that path.
            platform.Write("rac", 0x08, 0);                    // RX disabled: RXPD, then OFF
            Assert.True(platform.Radio.RadioControllerIRQ.IsSet);
            Assert.Equal(State.Off, RacState);
            Assert.Equal(0x0124u, platform.Read("rac", 0xB0) & 0xFFF);
        }

        [Fact]
        public void ReadyAndDoneHandshakesComplete()
        {
            // Writing 1 to rac 0x8C and 0xC4 completes each handshake without any time passing,
            // setting bits 17 and 2; Reset clears bit 17 again.
            Assert.Equal(0u, platform.Read("rac", 0x8C) & (1 << 17));
            Assert.Equal(0u, platform.Read("rac", 0xC4) & (1 << 2));
            platform.Write("rac", 0x8C, 1);
            platform.Write("rac", 0xC4, 1);

            Assert.Equal(1u << 17, platform.Read("rac", 0x8C) & (1 << 17));
            Assert.Equal(1u << 2, platform.Read("rac", 0xC4) & (1 << 2));

            platform.Radio.Reset();
            Assert.Equal(0u, platform.Read("rac", 0x8C) & (1 << 17));
        }
    }
}
