/*
 * Holds a fixed number of key slots. Each slot stores a copy of a key of 8 to 16 words, along with
 * a set of allowed destination flags and a use lock. SetKey validates its input and replaces the
 * whole slot. TryGetKey hands out a copy only when the slot is filled and unlocked and allows the
 * request.
 */
using System;

namespace Pelvito.Renode.Peripherals.Crypto
{
    // Key slots handed to the crypto engines by index; only the host puts keys in (no register interface is modelled).
    public class Caliptra_KeyVault
    {
        public bool TryGetKey(uint index, out uint[] key, DestinationCode destination)
        {
            key = null;
            if(index >= SlotCount)
            {
                return false;
            }
            var slot = slots[index];
            // Every requested destination bit must be allowed. For example, a slot allowing
            // HmacKey|AesKey serves a request for AesKey but refuses HmacBlock, and a request for
            // None passes any filled, unlocked slot.
            if(slot.Key == null || slot.LockUse || (slot.AllowedDestinations & destination) != destination)
            {
                return false;
            }
            // A copy is returned so callers cannot alter the stored key.
            key = (uint[])slot.Key.Clone();
            return true;
        }

        public void SetKey(uint index, uint[] key, DestinationCode allowedDestinations, bool lockUse = false)
        {
            if(index >= SlotCount)
            {
                throw new ArgumentException($"Key vault slot {index} out of range (0-{SlotCount - 1})", nameof(index));
            }
            if(key == null || key.Length < MinimumKeyWords || key.Length > MaximumKeyWords)
            {
                throw new ArgumentException($"Key must have {MinimumKeyWords}-{MaximumKeyWords} words", nameof(key));
            }
            slots[index] = (Key: (uint[])key.Clone(), AllowedDestinations: allowedDestinations, LockUse: lockUse);
        }

        public const int SlotCount = 24;

        private readonly (uint[] Key, DestinationCode AllowedDestinations, bool LockUse)[] slots = new (uint[], DestinationCode, bool)[SlotCount];

        private const int MinimumKeyWords = 8;
        private const int MaximumKeyWords = 16;

        [Flags]
        public enum DestinationCode
        {
            None = 0,
            HmacKey = 1 << 0,
            HmacBlock = 1 << 1,
            MldsaSeed = 1 << 2,
            EccPrivateKey = 1 << 3,
            EccSeed = 1 << 4,
            AesKey = 1 << 5,
            MlkemSeed = 1 << 6,
            MlkemMessage = 1 << 7,
        }
    }
}
