// Stand-in of the emulator framework (host), written from the callers in src/ — not the real framework.
using System;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public interface IRadio : IPeripheral
    {
        event Action<IRadio, byte[]> FrameSent;
        void ReceiveFrame(byte[] frame, IRadio sender);
    }
}
