/*
 * Creates the radio and maps it, then adds an alias for each of its blocks so scripts can address
 * a block by its lowercase name. Every frame the radio sends is printed as space-separated hex.
 * Two commands let a script inject a received frame and set either of the two RSSI values.
 */
using System;
using System.Linq;
using Pelvito.Renode.Peripherals.Wireless;

namespace Pelvito.Example
{
    public sealed partial class Platform
    {
        public SiLabs_xG301_LPW Radio { get; private set; }

        partial void AddRadio()
        {
            const ulong radioAddress = 0x5030_0000;
            Radio = new SiLabs_xG301_LPW(Machine);
            Register("radio", Radio, radioAddress);
            foreach(var block in Enum.GetValues<SiLabs_xG301_LPW.RadioBlock>())
            {
                // A block's offset is its enum value times BlockSize. For example, a block whose
                // value is 2 lands at 0x5030_0000 + 2 * BlockSize.
                AddAlias(block.ToString().ToLowerInvariant(), radioAddress + (ulong)block * (ulong)SiLabs_xG301_LPW.BlockSize);
            }
            Radio.FrameSent += (_, frame) => Print($"radio sent frame: {string.Join(" ", frame.Select(b => b.ToString("X2")))}");

            AddCommand("frame", "frame <hex bytes>", args => Radio.ReceiveFrame(ParseBytes(args), null));
            AddCommand("rssi", "rssi channel|frame <dBm>", args =>
            {
                // ParseNumber returns "-70" as a wrapped ulong, and casting through long gives
                // back -70.
                var dbm = (int)(long)ParseNumber(args[1]);
                switch(args[0])
                {
                    case "channel":
                        Radio.ChannelRssi = dbm;
                        break;
                    case "frame":
                        Radio.RxFrameRssi = dbm;
                        break;
                    default:
                        throw new ArgumentException($"expected 'channel' or 'frame', got '{args[0]}'");
                }
            });
        }
    }
}
