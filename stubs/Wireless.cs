// Stand-in of the emulator framework (host), written from the callers in src/ — not the real framework.
using System;
using System.Collections.Generic;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public interface IRadio : IPeripheral
    {
        int Channel { get; set; }
        event Action<IRadio, byte[]> FrameSent;
        void ReceiveFrame(byte[] frame, IRadio sender);
    }

    // Delivers every frame sent by an attached radio to the other attached radios on the sender's channel.
    public sealed class WirelessMedium
    {
        public void Attach(IRadio radio)
        {
            if(radios.Contains(radio))
            {
                return;
            }
            radios.Add(radio);
            radio.FrameSent += Deliver;
        }

        private void Deliver(IRadio sender, byte[] frame)
        {
            foreach(var radio in radios.ToArray())
            {
                if(radio != sender && radio.Channel == sender.Channel)
                {
                    radio.ReceiveFrame(frame, sender);
                }
            }
        }

        private readonly List<IRadio> radios = new List<IRadio>();
    }
}
