/*
 * Creates the key vault and an Adams_Bridge that is given the same vault instance, then maps the
 * bridge on the bus. It also adds a script command that fills one vault slot directly, with no bus
 * access.
 */
using System;
using System.Linq;
using Pelvito.Renode.Peripherals.Crypto;

namespace Pelvito.Example
{
    public sealed partial class Platform
    {
        public Caliptra_KeyVault KeyVault { get; private set; }
        public Adams_Bridge Adams { get; private set; }

        // The Adams_Bridge constructor resets itself; the key vault is filled only from the host side.
        partial void AddAdams()
        {
            KeyVault = new Caliptra_KeyVault();
            Adams = new Adams_Bridge(Machine, KeyVault);
            Register("adams", Adams, 0x5000_0000);
            AddCommand("keyvault", "keyvault <slot> <destinations|none> [lock] <word0> <word1> ...", args =>
            {
                // Names such as "hmackey,aeskey" are parsed case-insensitively and OR-ed together,
                // and "none" gives no destinations. An unknown name makes Enum.Parse throw
                // ArgumentException, which Execute prints as an error.
                var destinations = args[1] == "none"
                    ? Caliptra_KeyVault.DestinationCode.None
                    : args[1].Split(',').Select(name => Enum.Parse<Caliptra_KeyVault.DestinationCode>(name, true)).Aggregate((a, b) => a | b);
                var lockUse = args.Length > 2 && args[2] == "lock";
                // The key words start after the destinations token, or after "lock" when it is
                // present. For example, "keyvault 3 hmackey lock 1 2 3 4 5 6 7 8" fills slot 3 for
                // HmacKey only, locked. With fewer than 8 or more than 16 words, SetKey throws.
                var words = args.Skip(lockUse ? 3 : 2).Select(word => (uint)ParseNumber(word)).ToArray();
                KeyVault.SetKey((uint)ParseNumber(args[0]), words, destinations, lockUse);
            });
        }
    }
}
