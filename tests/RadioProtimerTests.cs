/*
 * Tests the radio model's protocol timer: the BASE and WRAP counters, overflows, and the compare
 * and capture channels. It also tests the two timeout counters and the event matrix that starts
 * transmits and sets or clears the RX request. Each test gets its own platform and sent list, and
 * the FrameSent handler records every frame with the virtual time it went out. Start writes the
 * control word, the PRECNTTOP for 1 us ticks, then START, so setup that must hold from tick 0
 * comes before it. All time values are therefore in microseconds.
 */
using System.Collections.Generic;
using Pelvito.Example;
using Pelvito.Renode.Peripherals.Wireless;
using Event = Pelvito.Renode.Peripherals.Wireless.SiLabs_xG301_LPW.PROTIMER_Event;
using Input = Pelvito.Renode.Peripherals.Wireless.SiLabs_xG301_LPW.PROTIMER_CaptureInput;
using State = Pelvito.Renode.Peripherals.Wireless.SiLabs_xG301_LPW.RAC_State;

namespace Pelvito.Tests
{
    // Protocol timer of the xG301 radio; 38.4 MHz clock, PRECNTTOP 0x00256666 = 1 us ticks
    public class RadioProtimerTests
    {
        private const long Ctrl = 0x08, Cmd = 0x0C, Status = 0x14, BaseCnt = 0x1C, WrapCnt = 0x20;
        private const long BaseTop = 0x38, WrapTop = 0x3C, If = 0x74, Ien = 0x78, ChannelIf = 0x7C, ChannelIen = 0x80;
        private const uint CountersOnPrecounter = 0x540;    // PRECNTSRC clock, BASE and WRAP count precounter overflows

        private readonly Platform platform = new Platform();
        /// <summary>
        /// Each sent frame with platform.Now at the moment FrameSent fired.
        /// </summary>
        private readonly List<(double Time, byte[] Frame)> sent = new List<(double, byte[])>();

        public RadioProtimerTests()
        {
            platform.Radio.FrameSent += (radio, frame) => sent.Add((platform.Now, frame));
        }

        /// <summary>
        /// The control word and precounter top are written before the START command, so the
        /// counters run at 1 us from the start. Callers OR extra control fields into
        /// CountersOnPrecounter.
        /// </summary>
        private void Start(uint control = CountersOnPrecounter)
        {
            platform.Write("protimer", Ctrl, control);
            platform.Write("protimer", 0x34, 0x00256666);
            platform.Write("protimer", Cmd, 1);
        }

        /// <summary>
        /// Places a capture input in the channel control word from bit 21 up.
        /// </summary>
        private static uint InputSelect(Input input) => (uint)input << 21;

        /// <summary>
        /// Channel registers start at 0x100, 0x20 apart: Channel(1, 0xC) is 0x100 + 0x20 + 0xC =
        /// 0x12C.
        /// </summary>
        private static long Channel(int index, long register) => 0x100 + 0x20 * index + register;

        /// <summary>
        /// Stages the six-byte frame of the TX tests, so a transmit takes 452 us from enable to
        /// TX-done; the capture test relies on that figure.
        /// </summary>
        private void StageFrame()
        {
            platform.Write("crc", 0x08, 0x4);
            platform.Write("frc", 0x0C, 0x00107001);
            platform.Write("frc", 0xD8, 0x03020105);
            platform.Write("modem", 0x84, 0x00080030);
            platform.Write("modem", 0x60, 0x7);            // TX takes 100 us warm-up + 352 us air time
        }

        [Fact]
        public void CountersRunFromVirtualTimeStopAndClear()
        {
            Start();
            // 1000 us of 1 us ticks gives 1000 on both counters, and status bit 0 shows them
            // running.
            platform.Advance(1000);
            Assert.Equal(1000u, platform.Read("protimer", WrapCnt));
            Assert.Equal(1000u, platform.Read("protimer", BaseCnt));
            Assert.Equal(1u, platform.Read("protimer", Status) & 1);

            platform.Write("protimer", Cmd, 4);                // STOP
            platform.Advance(500);
            Assert.Equal(1000u, platform.Read("protimer", WrapCnt));
            Assert.Equal(0u, platform.Read("protimer", Status) & 1);

            // The clear command resets only WRAPCNT; BASECNT keeps 1000.
            platform.Write("protimer", Cmd, 0x40);             // WRAPCNT clear
            Assert.Equal(0u, platform.Read("protimer", WrapCnt));
            Assert.Equal(1000u, platform.Read("protimer", BaseCnt));

            // A counter written while stopped resumes from the written value: 7 plus 10 ticks is
            // 17.
            platform.Write("protimer", BaseCnt, 7);            // written counter resumes from the new value
            platform.Write("protimer", Cmd, 1);
            platform.Advance(10);
            Assert.Equal(17u, platform.Read("protimer", BaseCnt));
        }

        [Fact]
        public void WrapOverflowRaisesIrqAgainAfterTheFlagIsCleared()
        {
            // WRAPTOP 999 wraps after 1000 ticks, so the overflow falls at 1000 us and 999.9 us is
            // still before it.
            platform.Write("protimer", WrapTop, 999);
            platform.Write("protimer", Ien, 0x4);
            Start();
            platform.Advance(999.9);
            Assert.Equal(0u, platform.Read("protimer", If) & 0x4);
            platform.Advance(0.2);
            Assert.Equal(0x5u, platform.Read("protimer", If) & 0x7);    // and PRECNTOF, not BASECNTOF
            Assert.True(platform.Radio.ProtocolTimerIRQ.IsSet);
            Assert.Equal(0x4u, platform.Read("protimer", 0xA0) & 0x4);   // SEQIF twin

            platform.Write("protimer", 0x2000 + If, 0x4);     // CLR alias
            Assert.False(platform.Radio.ProtocolTimerIRQ.IsSet);
            // The next overflow is 1000 us after the first. 999.8 us later is still short of it,
            // and 0.2 us more passes it.
            platform.Advance(999.8);
            Assert.False(platform.Radio.ProtocolTimerIRQ.IsSet);
            platform.Advance(0.2);
            Assert.True(platform.Radio.ProtocolTimerIRQ.IsSet);
        }

        [Fact]
        public void CompareMatchOnWrapSetsChannelFlagAtTheMatchAndNotBefore()
        {
            // Channel 0 compares against the WRAP count alone. With 500 the flag appears between
            // 499 us and 501 us, and ChannelIen bit 0 routes it to ProtocolTimerIRQ.
            platform.Write("protimer", Channel(0, 0), 0x21);    // enable, compare, WRAPMATCHEN
            platform.Write("protimer", Channel(0, 0xC), 500);
            platform.Write("protimer", ChannelIen, 1);
            Start();
            platform.Advance(499);
            Assert.Equal(0u, platform.Read("protimer", ChannelIf));
            Assert.False(platform.Radio.ProtocolTimerIRQ.IsSet);
            platform.Advance(2);
            Assert.Equal(1u, platform.Read("protimer", ChannelIf));
            Assert.True(platform.Radio.ProtocolTimerIRQ.IsSet);
        }

        [Fact]
        public void CompareOnBaseAndWrapMatchesOnlyWhenBothHold()
        {
            // BASE wraps after 9; WRAP counts BASE overflows: wrap = 2 from tick 20 on, base = 3 first at tick 23
            platform.Write("protimer", BaseTop, 9);
            // With both match enables, the channel fires only when BASE is 3 and WRAP is 2
            // together. BASE alone is 3 at ticks 3 and 13 without a match.
            platform.Write("protimer", Channel(2, 0), 0x31);    // BASEMATCHEN + WRAPMATCHEN
            platform.Write("protimer", Channel(2, 0x8), 3);
            platform.Write("protimer", Channel(2, 0xC), 2);
            // 0x940 differs from CountersOnPrecounter in the field that makes WRAP count BASE
            // overflows.
            Start(0x940);
            platform.Advance(22.9);
            Assert.Equal(0u, platform.Read("protimer", ChannelIf));
            platform.Advance(0.2);
            Assert.Equal(0x4u, platform.Read("protimer", ChannelIf));
            Assert.Equal(0x2u, platform.Read("protimer", If) & 0x2);    // BASECNTOF
        }

        [Fact]
        public void CaptureOfTxEndLatchesCountersAndFlagsOverflowOnSecondCapture()
        {
            StageFrame();
            // Channel 1 is enabled in capture mode with TxDone as its input, so the end of a
            // transmit latches the counter.
            platform.Write("protimer", Channel(1, 0), 0x3 | InputSelect(Input.TxDone));
            Start();
            platform.Advance(10);
            // TX is enabled at 10 us and done 452 us later, so the capture reads 462.
            platform.Write("rac", 0x10, 1);
            platform.Advance(452);
            Assert.Equal(462u, platform.Read("protimer", Channel(1, 0xC)));
            // Status bit 11 shows that channel 1 holds a captured value.
            Assert.Equal(1u << 11, platform.Read("protimer", Status) & (1u << 11));
            Assert.Equal(0x2u, platform.Read("protimer", ChannelIf));

            // The second transmit ends at 462 + 452 = 914 us. This second capture adds COF1 (bit
            // 13) to the CC1 flag.
            platform.Write("rac", 0x10, 1);
            platform.Advance(452);
            Assert.Equal(914u, platform.Read("protimer", Channel(1, 0xC)));
            Assert.Equal(0x2002u, platform.Read("protimer", ChannelIf));   // CC1 and COF1

            // Rewriting the channel control clears status bit 11.
            platform.Write("protimer", Channel(1, 0), 0x3 | InputSelect(Input.TxDone));
            Assert.Equal(0u, platform.Read("protimer", Status) & (1u << 11));
        }

        [Fact]
        public void OneShotTimeoutMatchesThenUnderflowsAndStops()
        {
            // TOUT0 fields sit in the upper halfword. The counter steps down from 99 once per
            // microsecond: after 48 steps it holds 51 (0x33). It reaches 50 at 49 us, setting
            // match bit 27, and underflows at 100 us, setting bit 24.
            platform.Write("protimer", 0x44, 0x00630000);      // CNTTOP 99
            platform.Write("protimer", 0x48, 0x00320000);      // CNTCOMP 50
            // Only the underflow bit is enabled, so the earlier match flag leaves ProtocolTimerIRQ
            // low.
            platform.Write("protimer", ChannelIen, 1u << 24);
            platform.Write("protimer", Ctrl, 0x01001540);      // TOUT0 counts precounter overflows, one-shot
            platform.Write("protimer", 0x34, 0x00256666);
            platform.Write("protimer", Cmd, 0x81);             // START + TOUT0START
            Assert.Equal(0x10u, platform.Read("protimer", Status) & 0x10);
            platform.Advance(48.9);
            Assert.Equal(0x00330000u, platform.Read("protimer", 0x40));     // TOUT0CNT: 48 steps taken
            Assert.Equal(0u, platform.Read("protimer", ChannelIf));
            platform.Advance(0.2);
            Assert.Equal(1u << 27, platform.Read("protimer", ChannelIf));
            Assert.False(platform.Radio.ProtocolTimerIRQ.IsSet);
            platform.Advance(50.7);
            Assert.Equal(1u << 27, platform.Read("protimer", ChannelIf));
            platform.Advance(0.2);
            Assert.Equal((1u << 27) | (1u << 24), platform.Read("protimer", ChannelIf));
            Assert.True(platform.Radio.ProtocolTimerIRQ.IsSet);
            // One-shot mode: the running bit 4 in status is back to 0 after the underflow.
            Assert.Equal(0u, platform.Read("protimer", Status) & 0x10);

            // 0x207C is the CLR alias of ChannelIf. After the flag is cleared, the stopped counter
            // sets no new underflow in the next 200 us.
            platform.Write("protimer", 0x207C, 1u << 24);
            platform.Advance(200);
            Assert.Equal(0u, platform.Read("protimer", ChannelIf) & (1u << 24));
        }

        [Fact]
        public void FreeRunningTimeoutOnBaseOverflowsWaitsForSyncAndReloads()
        {
            // TOUT1: source BASECNTOF (every 10 us), sync WRAPCNTOF (at 50 us), free-running, CNTTOP 2: steps at 60 and
            // 70 us, underflow at 80 us
            platform.Write("protimer", BaseTop, 9);
            platform.Write("protimer", WrapTop, 49);
            platform.Write("protimer", 0x50, 0x00020000);
            platform.Write("protimer", 0x54, 0x00050005);      // never matched
            // The extra control fields pick BASECNTOF as TOUT1's step and WRAPCNTOF as its sync.
            // TOUT1START comes after Start, so the counter waits for the first wrap overflow
            // before stepping.
            Start(CountersOnPrecounter | (2 << 16) | (3 << 18));
            platform.Write("protimer", Cmd, 1 << 9);           // TOUT1START
            // Status bit 6 is running and bit 7 is synced: 0x40 before the wrap overflow at 50 us,
            // 0xC0 after it.
            Assert.Equal(0x40u, platform.Read("protimer", Status) & 0xC0);   // running, not synced
            platform.Advance(50.1);
            Assert.Equal(0xC0u, platform.Read("protimer", Status) & 0xC0);
            platform.Advance(29.8);
            Assert.Equal(0u, platform.Read("protimer", ChannelIf));
            platform.Advance(0.2);
            Assert.Equal(1u << 25, platform.Read("protimer", ChannelIf));
            // Free-running: the underflow reloads CNTTOP 2 into 0x4C, and the counter stays
            // running and synced.
            Assert.Equal(0x00020000u, platform.Read("protimer", 0x4C));     // reloaded, still running
            Assert.Equal(0xC0u, platform.Read("protimer", Status) & 0xC0);
        }

        [Fact]
        public void CompareEventArmedByAlwaysStartsOneTransmit()
        {
            StageFrame();
            platform.Write("protimer", Channel(0, 0), 0x21);
            platform.Write("protimer", Channel(0, 0xC), 1000);
            // The low byte of 0x88 is the arming event (Always) and the next byte the trigger
            // (CaptureCompare0). The compare at 1000 us plus 100 us of warm-up puts the frame at
            // 1100 us.
            platform.Write("protimer", 0x88, (uint)Event.Always | ((uint)Event.CaptureCompare0 << 8));
            Start();
            platform.Advance(1099);
            Assert.Empty(sent);
            platform.Advance(2);
            Assert.InRange(Assert.Single(sent).Time, 1099.9, 1100.1);
            // No second frame in the next 5000 us, so one compare starts exactly one transmit.
            platform.Advance(5000);
            Assert.Single(sent);
        }

        [Fact]
        public void MatrixEventsSetAndClearTheRxRequest()
        {
            // RX on at the first wrap overflow (100 us), off at TOUT0 underflow (10 us after its start at 200 us)
            platform.Write("protimer", WrapTop, 99);
            platform.Write("protimer", 0x44, 0x00090000);
            // 0x84 holds two pairs: bytes 0 and 1 arm and trigger the RX set on a wrap overflow,
            // and bytes 2 and 3 the RX clear on a TOUT0 underflow.
            platform.Write("protimer", 0x84, (uint)Event.Always | ((uint)Event.WrapCounterOverflow << 8)
                | ((uint)Event.Always << 16) | ((uint)Event.Timeout0Underflow << 24));
            // 0x1000 is the control field that, as in the one-shot test, makes TOUT0 count
            // precounter overflows; CNTTOP 9 gives 10 us to underflow.
            Start(CountersOnPrecounter | 0x1000);
            platform.Advance(99.9);
            Assert.Equal(State.Off, (State)((platform.Read("rac", 0x0C) >> 24) & 0xF));
            // At 200.1 us RX has warmed up for 100 us since the overflow at 100 us, so it is
            // searching.
            platform.Advance(100.2);
            Assert.Equal(State.RxSearch, (State)((platform.Read("rac", 0x0C) >> 24) & 0xF));
            // TOUT0 starts at 200.1 us and underflows about 10 us later; that clears the RX
            // request and the state returns to Off.
            platform.Write("protimer", Cmd, 0x80);
            platform.Advance(10.1);
            Assert.Equal(State.Off, (State)((platform.Read("rac", 0x0C) >> 24) & 0xF));
        }

        [Fact]
        public void LbtStartSucceedsAtOnce()
        {
            // Command 0x800 starts LBT. Flag bit 26 is set by the write itself without any time
            // passing, and status bit 2 stays 0.
            platform.Write("protimer", Ien, 1u << 26);
            platform.Write("protimer", Cmd, 0x800);
            Assert.Equal(1u << 26, platform.Read("protimer", If));
            Assert.True(platform.Radio.ProtocolTimerIRQ.IsSet);
            Assert.Equal(0u, platform.Read("protimer", Status) & 0x4);
        }

        [Fact]
        public void RandomSequenceRepeatsFromTheSameSeed()
        {
            uint[] ReadThree()
            {
                // Writing the seed to 0x70 restarts the sequence, and each read gives the next
                // value; the same seed therefore gives the same three values.
                platform.Write("protimer", 0x70, 0xACE1);
                return new[] { platform.Read("protimer", 0x70), platform.Read("protimer", 0x70), platform.Read("protimer", 0x70) };
            }
            var first = ReadThree();
            Assert.Equal(new uint[] { 0xE270, 0x7138, 0x389C }, first);
            Assert.Equal(first, ReadThree());
        }

        [Fact]
        public void RtcSynchronisedStartRunsAndFlags()
        {
            // Command bit 1 starts the counters without any time passing: status bit 0 and flag
            // bit 30 are set at once.
            platform.Write("protimer", Cmd, 2);
            Assert.Equal(1u, platform.Read("protimer", Status) & 1);
            Assert.Equal(1u << 30, platform.Read("protimer", If) & (1u << 30));
        }
    }
}
