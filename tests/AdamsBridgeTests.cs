/*
 * Each test builds a fresh Platform and loads inputs into the "adams" peripheral word by word. It
 * then writes a command code to CTRL and at once reads STATUS and the output windows, so every
 * command is expected to be finished by the time that write returns. Byte arrays cross the bus as
 * little-endian words through WriteBytes and ReadBytes. The reference values come from BcSign and
 * from the static key pair derived from SeedBytes. Command codes seen here are 1 keygen, 2 sign, 3
 * verify and 4 keygen-and-sign; higher bits add streaming (0x40), zeroize (0x8) or signing modes
 * (0x10, 0x20).
 */
using System;
using System.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Pelvito.Example;

namespace Pelvito.Tests
{
    // Adams_Bridge (ML-DSA-87) driven through the bus as firmware would; every produced value is compared with
    // BouncyCastle's own ML-DSA-87.
    public class AdamsBridgeTests
    {
        [Fact]
        public void NameAndVersionRegistersIdentifyTheCores()
        {
            // Two register groups are checked, four words from 0x000 and two from 0x9000, against
            // fixed values, so any change to those registers has to be mirrored in this table.
            var p = new Platform();
            Assert.Equal(new uint[] { 0x44534D4C, 0x3837412D, 0x302E322E, 0x00003100, 0x4D2D4B45, 0x32343130 },
                new long[] { 0x000, 0x004, 0x008, 0x00C, 0x9000, 0x9004 }.Select(o => p.Read(Adams, o)));
        }

        [Fact]
        public void KeygenFromSeedGivesBouncyCastleKeys()
        {
            var p = new Platform();
            // SeedBytes is the seed Key was derived from, so the keys the device produces must
            // equal Pk and Sk byte for byte.
            WriteBytes(p, Seed, SeedBytes);
            p.Write(Adams, Ctrl, 1);

            // 0x3 is the status these tests expect after a completed keygen or sign; zeroize
            // leaves 0x1 and a passing verify adds bit 0x10.
            Assert.Equal(0x3u, p.Read(Adams, Status));
            Assert.Equal(Pk, ReadBytes(p, PubKey, Pk.Length));
            Assert.Equal(Sk, ReadBytes(p, PrivKeyOut, Sk.Length));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignWithPrivateKeyInMatchesBouncyCastle(bool hedged)
        {
            var p = new Platform();
            WriteBytes(p, PrivKeyIn, Sk);
            WriteBytes(p, Msg, Message);
            // When SIGN_RND is left unwritten on a fresh platform, the device is expected to match
            // BouncyCastle's deterministic signing; when it is written, its 32 bytes are the rnd
            // input that FixedRandom passes to BouncyCastle.
            if(hedged)
            {
                WriteBytes(p, SignRnd, Rnd);
            }
            p.Write(Adams, Ctrl, 2);

            Assert.Equal(0x3u, p.Read(Adams, Status));
            Assert.Equal(BcSign(Message, hedged ? Rnd : null), ReadBytes(p, Signature, SignatureBytes));
        }

        [Fact]
        public void VerifyPassesAGoodSignatureAndRejectsAFlippedBit()
        {
            var p = new Platform();
            var sig = BcSign(Message);
            // head holds the first 64 signature bytes as 16 little-endian words; VERIFY_RES is
            // expected to echo them after a good signature and to hold their bitwise complement
            // after a bad one.
            var head = Enumerable.Range(0, 16).Select(i => BitConverter.ToUInt32(sig, 4 * i)).ToArray();
            WriteBytes(p, PubKey, Pk);
            WriteBytes(p, Signature, sig);
            WriteBytes(p, Msg, Message);
            p.Write(Adams, Ctrl, 3);

            // 0x13 differs from the 0x3 of a failed verify only by bit 0x10, which the test
            // expects only when the signature checks out.
            Assert.Equal(0x13u, p.Read(Adams, Status));
            Assert.Equal(head, ReadWords(p, VerifyRes, 16));

            // Toggles bit 8 of the word at byte 400, which is bit 0 of signature byte 401: a
            // single-bit change to an otherwise valid signature.
            p.Write(Adams, Signature + 400, p.Read(Adams, Signature + 400) ^ 0x100);
            p.Write(Adams, Ctrl, 3);

            Assert.Equal(0x3u, p.Read(Adams, Status));
            Assert.Equal(head.Select(w => ~w), ReadWords(p, VerifyRes, 16));
        }

        [Fact]
        public void KeygenAndSignUsesTheGeneratedKey()
        {
            var p = new Platform();
            WriteBytes(p, Seed, SeedBytes);
            WriteBytes(p, Msg, Message);
            // Only the seed and message are given, and the signature must match BcSign with Key,
            // which shows the freshly generated private key was used.
            p.Write(Adams, Ctrl, 4);

            Assert.Equal(0x3u, p.Read(Adams, Status));
            Assert.Equal(Pk, ReadBytes(p, PubKey, Pk.Length));
            Assert.Equal(Sk, ReadBytes(p, PrivKeyOut, Sk.Length));
            Assert.Equal(BcSign(Message), ReadBytes(p, Signature, SignatureBytes));
        }

        [Fact]
        public void StreamedMessageIsSignedUpToTheStrobedLastWord()
        {
            var p = new Platform();
            // 70 bytes make 17 full words plus a 2-byte tail, so the last write has to carry a
            // partial word.
            var message = Enumerable.Range(0, 70).Select(i => (byte)(0xC3 ^ i)).ToArray();
            WriteBytes(p, PrivKeyIn, Sk);
            // 0x40 together with the sign code starts a streamed sign; status 0x4 is expected
            // while the device waits for message words, both before and during the stream.
            p.Write(Adams, Ctrl, 2 | 0x40);
            Assert.Equal(0x4u, p.Read(Adams, Status));

            for(var i = 0; i < 68; i += 4)
            {
                p.Write(Adams, Msg, BitConverter.ToUInt32(message, i));
            }
            Assert.Equal(0x4u, p.Read(Adams, Status));
            // STROBE 0x3 marks only the two low byte lanes of the next MSG word as message bytes
            // 68 and 69. The expected signature over exactly 70 bytes requires the 0xAAAA upper
            // half to be ignored. That final write is also what ends the stream, because status
            // reads 0x3 right after it.
            p.Write(Adams, Strobe, 0x3);
            p.Write(Adams, Msg, 0xAAAA0000u | BitConverter.ToUInt16(message, 68));

            Assert.Equal(0x3u, p.Read(Adams, Status));
            Assert.Equal(BcSign(message), ReadBytes(p, Signature, SignatureBytes));
        }

        [Fact]
        public void ContextStringIsUsedBySignHedgedSignAndVerify()
        {
            var p = new Platform();
            var ctx = new byte[] { 0x63, 0x74, 0x78, 0x2D, 0x37 };
            WriteBytes(p, PrivKeyIn, Sk);
            WriteBytes(p, Msg, Message);
            // CTX_CONFIG holds the context length, 5 here; the three 0xEE bytes only pad CTX to
            // two whole words and must not enter the signature.
            p.Write(Adams, CtxConfig, (uint)ctx.Length);
            WriteBytes(p, Ctx, ctx.Concat(new byte[] { 0xEE, 0xEE, 0xEE }).ToArray());
            p.Write(Adams, Ctrl, 2);

            Assert.Equal(0x3u, p.Read(Adams, Status));
            Assert.Equal(BcSign(Message, null, ctx), ReadBytes(p, Signature, SignatureBytes));

            // The context configured above stays in force for this hedged sign and for the verify
            // below, since neither step rewrites CTX_CONFIG or CTX.
            WriteBytes(p, SignRnd, Rnd);
            p.Write(Adams, Ctrl, 2);

            Assert.Equal(0x3u, p.Read(Adams, Status));
            Assert.Equal(BcSign(Message, Rnd, ctx), ReadBytes(p, Signature, SignatureBytes));

            // Verify reuses the signature still in the SIGNATURE window and the message still in
            // MSG; only the public key is added.
            WriteBytes(p, PubKey, Pk);
            p.Write(Adams, Ctrl, 3);
            Assert.Equal(0x13u, p.Read(Adams, Status));
        }

        [Fact]
        public void SeedFromKeyVaultSlotFeedsKeygenAndHidesThePrivateKey()
        {
            var p = new Platform();
            // The keyvault console line names entry 3, its permitted uses and eight 32-bit words.
            var key = new uint[] { 0x11111111, 0x22222222, 0x33333333, 0x44444444, 0x55555555, 0x66666666, 0x77777777, 0x88888888 };
            Assert.True(p.Execute("keyvault 3 HmacKey,MldsaSeed " + string.Join(" ", key.Select(w => $"0x{w:X8}"))));
            // KV_READ_CTRL takes the entry number shifted left by one, with bit 0 set to request
            // the read: (3 << 1) | 1 = 7. A status of 0x3 means the read succeeded, against 0x7 on
            // failure.
            p.Write(Adams, KvReadCtrl, (3 << 1) | 1);
            Assert.Equal(0x3u, p.Read(Adams, KvReadStatus));

            p.Write(Adams, Ctrl, 1);

            // The vault words reach the seed in reverse order, each one little-endian, so the seed
            // starts with the bytes of 0x88888888 and ends with those of 0x11111111.
            var seed = key.Reverse().SelectMany(BitConverter.GetBytes).ToArray();
            Assert.Equal(0x3u, p.Read(Adams, Status));
            Assert.Equal(MLDsaPrivateKeyParameters.FromSeed(MLDsaParameters.ml_dsa_87, seed).GetPublicKeyEncoded(), ReadBytes(p, PubKey, Pk.Length));
            // With the seed taken from the key vault, PRIVKEY_OUT must read as all-zero words even
            // though the matching public key is produced.
            Assert.All(ReadWords(p, PrivKeyOut, Sk.Length / 4), w => Assert.Equal(0u, w));
        }

        [Theory]
        [InlineData("keyvault 3 HmacKey,AesKey 1 2 3 4 5 6 7 8", 3)]    // not permitted for the ML-DSA seed
        [InlineData("keyvault 3 MldsaSeed lock 1 2 3 4 5 6 7 8", 3)]    // use-locked
        [InlineData("keyvault 3 MldsaSeed 1 2 3 4 5 6 7 8", 5)]         // empty
        [InlineData("keyvault 3 MldsaSeed 1 2 3 4 5 6 7 8", 30)]        // out of range
        public void KeyVaultReadFailureReportsReadFailAndRaisesTheErrorInterrupt(string line, uint entry)
        {
            var p = new Platform();
            Assert.True(p.Execute(line));
            // Both the global enable and the error enable are set so the error line can rise.
            // Every failing case is expected to give KV_READ_STATUS 0x7, that is 0x3 plus bit 0x4,
            // and to latch one error status.
            p.Write(Adams, GlobalIntrEn, 0x1);
            p.Write(Adams, ErrorIntrEn, 0x1);
            p.Write(Adams, KvReadCtrl, (entry << 1) | 1);

            Assert.Equal(0x7u, p.Read(Adams, KvReadStatus));
            Assert.Equal(1u, p.Read(Adams, ErrorIntrStatus));
            Assert.True(p.Adams.ErrorInterrupt.IsSet);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ZeroizeAfterTheCommandClearsOutputsAndTheSeed(bool fromKeyVault)
        {
            var p = new Platform();
            if(fromKeyVault)
            {
                Assert.True(p.Execute("keyvault 3 MldsaSeed 0x1C1D1E1F 0x18191A1B 0x14151617 0x10111213 0x0C0D0E0F 0x08090A0B 0x04050607 0x00010203"));
                p.Write(Adams, KvReadCtrl, (3 << 1) | 1);
            }
            else
            {
                WriteBytes(p, Seed, SeedBytes);
            }
            // Adding 0x8 to the keygen code zeroizes once keygen is done: status falls back to 0x1
            // and both key windows read zero.
            p.Write(Adams, Ctrl, 0x8 | 1);

            Assert.Equal(0x1u, p.Read(Adams, Status));
            Assert.All(ReadWords(p, PubKey, Pk.Length / 4), w => Assert.Equal(0u, w));
            Assert.All(ReadWords(p, PrivKeyOut, Sk.Length / 4), w => Assert.Equal(0u, w));

            // Running keygen again with no new seed must give the key of a 32-byte zero seed,
            // showing that the stored seed was wiped too, from either source.
            p.Write(Adams, Ctrl, 1);
            Assert.Equal(MLDsaPrivateKeyParameters.FromSeed(MLDsaParameters.ml_dsa_87, new byte[32]).GetPublicKeyEncoded(), ReadBytes(p, PubKey, Pk.Length));
        }

        // KeygenAndSign with PCR_SIGN (not modelled) and Sign with EXTERNAL_MU (not supported) fail: ERROR, one error
        // interrupt and no command-done notification.
        [Theory]
        [InlineData(4 | 0x10)]
        [InlineData(2 | 0x20)]
        public void UnsupportedSigningModeReportsAnErrorInsteadOfSigning(uint ctrl)
        {
            var p = new Platform();
            WriteBytes(p, PrivKeyIn, Sk);
            WriteBytes(p, Msg, Message);
            p.Write(Adams, Ctrl, ctrl);

            // 0xB is the 0x3 of a finished command plus bit 0x8. ERROR_COUNT and NOTIF_COUNT count
            // events even though no interrupt enable has been written here.
            Assert.Equal(0xBu, p.Read(Adams, Status));
            Assert.Equal(1u, p.Read(Adams, ErrorCount));
            Assert.Equal(0u, p.Read(Adams, NotifCount));
        }

        [Fact]
        public void InterruptsFollowEnablesAndClearOnWriteOne()
        {
            var p = new Platform();
            // GLOBAL_INTR_EN bit 0 gates the error line, as the 0x2 write below shows; 0x3 lets
            // both lines through. Each event also needs its own enable in ERROR_INTR_EN or
            // NOTIF_INTR_EN.
            p.Write(Adams, GlobalIntrEn, 0x3);
            p.Write(Adams, ErrorIntrEn, 0x1);
            p.Write(Adams, NotifIntrEn, 0x1);
            WriteBytes(p, Seed, SeedBytes);
            p.Write(Adams, Ctrl, 1);

            Assert.True(p.Adams.NotificationInterrupt.IsSet);
            Assert.Equal(1u, p.Read(Adams, NotifIntrStatus));
            Assert.Equal(1u, p.Read(Adams, NotifCount));
            // Status bits clear on a write of 1, and clearing the status also drops the interrupt
            // line.
            p.Write(Adams, NotifIntrStatus, 1);
            Assert.False(p.Adams.NotificationInterrupt.IsSet);
            Assert.Equal(0u, p.Read(Adams, NotifIntrStatus));

            // With global bit 0 cleared, a triggered error is still latched in ERROR_INTR_STATUS
            // and counted, but the line stays low. Once the enable returns, the line follows the
            // latched status.
            p.Write(Adams, GlobalIntrEn, 0x2);
            p.Write(Adams, ErrorTrigger, 1);
            Assert.False(p.Adams.ErrorInterrupt.IsSet);
            Assert.Equal(1u, p.Read(Adams, ErrorIntrStatus));
            Assert.Equal(1u, p.Read(Adams, ErrorCount));
            p.Write(Adams, GlobalIntrEn, 0x3);
            Assert.True(p.Adams.ErrorInterrupt.IsSet);
            p.Write(Adams, ErrorIntrStatus, 1);
            Assert.False(p.Adams.ErrorInterrupt.IsSet);
        }

        /// <summary>
        /// Wraps Key with FixedRandom when rnd is given and with the context when ctx is given. The
        /// signer's second argument asks for deterministic signing exactly when rnd is null, so a
        /// hedged call takes its random bytes from rnd.
        /// </summary>
        private static byte[] BcSign(byte[] message, byte[] rnd = null, byte[] ctx = null)
        {
            ICipherParameters parameters = Key;
            if(rnd != null)
            {
                parameters = new ParametersWithRandom(parameters, new FixedRandom(rnd));
            }
            if(ctx != null)
            {
                parameters = new ParametersWithContext(parameters, ctx);
            }
            var signer = new MLDsaSigner(MLDsaParameters.ml_dsa_87, rnd == null);
            signer.Init(true, parameters);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }

        private static void WriteBytes(Platform p, long offset, byte[] data)
        {
            // Rounds the length up to a multiple of four so the last word is written whole: for
            // example, 70 bytes become 72 and 18 writes, with zero padding written to the bus too.
            var padded = new byte[(data.Length + 3) & ~3];
            data.CopyTo(padded, 0);
            for(var i = 0; i < padded.Length; i += 4)
            {
                // Byte 4*i to 4*i+3 form word i, little-endian, at offset + 4*i, which is the
                // inverse of ReadBytes.
                p.Write(Adams, offset + i, BitConverter.ToUInt32(padded, i));
            }
        }

        private static uint[] ReadWords(Platform p, long offset, int count)
        {
            return Enumerable.Range(0, count).Select(i => p.Read(Adams, offset + 4 * i)).ToArray();
        }

        private static byte[] ReadBytes(Platform p, long offset, int count)
        {
            // Reads whole words and then trims: 4627 signature bytes need 1157 words, which is
            // 4628 bytes, and the last byte is dropped.
            return ReadWords(p, offset, (count + 3) / 4).SelectMany(BitConverter.GetBytes).Take(count).ToArray();
        }

        private static readonly byte[] SeedBytes = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        private static readonly byte[] Message = Enumerable.Range(0, 64).Select(i => (byte)(3 * i + 1)).ToArray();
        private static readonly byte[] Rnd = Enumerable.Range(0, 32).Select(i => (byte)(0xA0 + i)).ToArray();
        private static readonly MLDsaPrivateKeyParameters Key = MLDsaPrivateKeyParameters.FromSeed(MLDsaParameters.ml_dsa_87, SeedBytes);
        private static readonly byte[] Pk = Key.GetPublicKeyEncoded();
        private static readonly byte[] Sk = Key.GetEncoded();

        private const string Adams = "adams";
        /// <summary>
        /// The ML-DSA-87 signature length; it leaves 3 bytes in its last word.
        /// </summary>
        private const int SignatureBytes = 4627;
        /// <summary>
        /// Byte offsets within the "adams" peripheral. The windows from 0x1000 upward hold the keys
        /// and the signature, and from 0x8000 upward lie the key-vault and interrupt registers.
        /// </summary>
        private const long Ctrl = 0x010, Status = 0x014, Seed = 0x058, SignRnd = 0x078, Msg = 0x098, VerifyRes = 0x0D8,
            Strobe = 0x158, CtxConfig = 0x15C, Ctx = 0x160, PubKey = 0x1000, Signature = 0x2000, PrivKeyOut = 0x4000,
            PrivKeyIn = 0x6000, KvReadCtrl = 0x8000, KvReadStatus = 0x8004, GlobalIntrEn = 0x8100, ErrorIntrEn = 0x8104,
            NotifIntrEn = 0x8108, ErrorIntrStatus = 0x8114, NotifIntrStatus = 0x8118, ErrorTrigger = 0x811C,
            ErrorCount = 0x8200, NotifCount = 0x8280;

        // Hands BouncyCastle the given bytes as its "random" rnd, as the device does with SIGN_RND.
        private sealed class FixedRandom : SecureRandom
        {
            public FixedRandom(byte[] data)
            {
                this.data = data;
            }

            public override void NextBytes(byte[] buffer)
            {
                NextBytes(buffer.AsSpan());
            }

            public override void NextBytes(byte[] buffer, int start, int length)
            {
                NextBytes(buffer.AsSpan(start, length));
            }

            /// <summary>
            /// Serves data in order from a running index, so successive requests get consecutive
            /// slices; a request for more bytes than remain makes AsSpan throw.
            /// </summary>
            public override void NextBytes(Span<byte> buffer)
            {
                data.AsSpan(index, buffer.Length).CopyTo(buffer);
                index += buffer.Length;
            }

            private int index;
            private readonly byte[] data;
        }
    }
}
