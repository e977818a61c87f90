/*
 * Two SiLabs interfaces with no members, so they add no behaviour to a class.
 */
namespace Pelvito.Renode.Peripherals.Miscellaneous.SiLabs
{
    public interface ISiLabs_ProtocolTimer
    {
    }

    public interface ISiLabs_PacketTraceSniffer
    {
    }
}
