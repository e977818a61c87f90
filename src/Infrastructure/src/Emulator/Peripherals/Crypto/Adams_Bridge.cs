/*
 * Emulates a post-quantum crypto block whose ML-DSA side does key generation, signing and
 * verification with the BouncyCastle ML-DSA-87 classes, while its ML-KEM side only exposes
 * identification words and a READY bit that reads as clear. Software fills word-array registers
 * (seed, sign randomness, message, context, keys, signature), then writes a command to the control
 * register. HandleCommand either runs ExecuteOperation at once on the 64-byte MSG window or enters
 * streaming mode, where HandleMsgWrite gathers bytes from MSG_0 writes until a partial strobe ends
 * the message. ExecuteOperation dispatches to the keygen, sign or verify routines, which share the
 * buffers and status flags, then raises the error or command-done interrupt through
 * UpdateInterrupts. A key vault read can load the seed instead of software.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Utilities;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Pelvito.Renode.Peripherals.Crypto
{
    public class Adams_Bridge : BasicDoubleWordPeripheral, IKnownSize
    {
        /// <summary>
        /// DefineRegisters must run before Reset: Reset ends in UpdateInterrupts, which reads flag
        /// fields that only exist once the registers have been defined.
        /// </summary>
        public Adams_Bridge(IMachine machine, Caliptra_KeyVault keyVault) : base(machine)
        {
            this.keyVault = keyVault;
            DefineRegisters();
            Reset();
        }

        /// <summary>
        /// base.Reset returns every register field to its reset value, which is what clears status
        /// flags such as the key vault VALID bit. The buffers below sit outside the register model,
        /// so they are cleared by hand. MldsaZeroize also comes through here.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            Array.Clear(verifyResult);
            Array.Clear(pubKey);
            Array.Clear(signature);
            Array.Clear(privKeyOut);
            Array.Clear(privKeyIn);
            Array.Clear(mldsaSeed);
            streamedMessage.Clear();

            pendingCommand = MldsaCommand.None;
            // With no cached key, a later Sign must decode PRIVKEY_IN.
            currentPrivateKey = null;
            UpdateInterrupts();
        }

        /// <summary>
        /// Covers every offset up to the last key vault status word at 0xC014 plus its four bytes.
        /// </summary>
        public long Size => 0xC018;

        /// <summary>
        /// Takes only the low 32 bits of each field before splitting it into bytes.
        /// </summary>
        private static IEnumerable<byte> ToBytes(IValueRegisterField[] reg)
        {
            return ToBytes(reg.Select(e => (uint)e.Value).ToArray());
        }

        private static IEnumerable<byte> ToBytes(uint[] reg)
        {
            // Each word becomes four bytes via BitConverter, least significant first on
            // little-endian hosts, so word 0 supplies bytes 0..3 of the result.
            return reg.SelectMany(e => BitConverter.GetBytes(e));
        }

        private void DefineRegisters()
        {
            // MLDSA Control Interface
            var command = default(IEnumRegisterField<MldsaCommand>);
            var zeroize = default(IFlagRegisterField);
            // Word idx returns bits 32*idx to 32*idx+31 of the 64-bit constant, so word 0 is the
            // low half and word 1 the high half.
            this.DefineMany(Registers.MldsaName, 2, (register, idx) => register.WithValueField(0, 32, FieldMode.Read, name: $"NAME_{idx}", valueProviderCallback: _ => (uint)(MldsaCoreName >> (32 * idx))));
            this.DefineMany(Registers.MldsaVersion, 2, (register, idx) => register.WithValueField(0, 32, FieldMode.Read, name: $"VERSION_{idx}", valueProviderCallback: _ => (uint)(MldsaCoreVersion >> (32 * idx))));
            // Every field here is write-only, so reads return nothing useful. Each write to this
            // register triggers the callback, and a CTRL value of zero is ignored by
            // HandleCommand.
            Registers.MldsaControl.Define(this)
                    .WithEnumField(0, 3, out command, FieldMode.Write, name: "CTRL")
                    .WithFlag(3, out zeroize, FieldMode.Write, name: "ZEROIZE")
                    .WithFlag(4, out platformConfigurationRegistersSign, FieldMode.Write, name: "PCR_SIGN")
                    .WithFlag(5, out externalMu, FieldMode.Write, name: "EXTERNAL_MU")
                    .WithFlag(6, out streamMessage, FieldMode.Write, name: "STREAM_MSG")
                    .WithReservedBits(7, 25)
                    .WithWriteCallback((_, __) =>
                    {
                        // The command runs before zeroize is checked, so a write that sets both
                        // executes the command and then wipes all of its results through Reset.
                        HandleCommand(command.Value);
                        if (zeroize.Value)
                        {
                            MldsaZeroize();
                        }
                    });

            // The reset value 0x1 leaves READY set and every other flag clear after reset or
            // zeroize.
            Registers.MldsaStatus.Define(this, 0x1)
                    .WithFlag(0, out mldsaReady, FieldMode.Read, name: "READY")
                    .WithFlag(1, out mldsaValid, FieldMode.Read, name: "VALID")
                    .WithFlag(2, out mldsaStreamReady, FieldMode.Read, name: "MSG_STREAM_READY")
                    .WithFlag(3, out mldsaError, FieldMode.Read, name: "ERROR")
                    .WithFlag(4, out mldsaVerifyPass, FieldMode.Read, name: "VERIFY_PASS")
                    .WithReservedBits(5, 27)
                    ;

            this.DefineMany(Registers.AbrEntropy, 16, (register, idx) => register.WithValueField(0, 32, FieldMode.Write, name: $"ENTROPY_{idx}"));

            // The writes are copied into mldsaSeed, which HandleKvSeedRead also fills, so
            // whichever source wrote last is the seed that keygen uses.
            this.DefineMany(Registers.MldsaSeed, (uint)mldsaSeed.Length, (register, idx) => register.WithValueField(0, 32, FieldMode.Write, name: $"SEED_{idx}", writeCallback: (_, val) => mldsaSeed[idx] = (uint)val));
            this.DefineMany(Registers.MldsaSignRandom, (uint)mldsaSignRnd.Length, (register, idx) => (register.WithValueField(0, 32, out mldsaSignRnd[idx], FieldMode.Write, name: $"SIGN_RND_{idx}")));
            // Only writes to MSG_0 feed the stream, and HandleMsgWrite ignores them unless
            // streaming mode is active. The other words only matter for non-streamed commands.
            this.DefineMany(Registers.MldsaMessage, (uint)mldsaMessage.Length, (register, idx) => (register.WithValueField(0, 32, out mldsaMessage[idx], FieldMode.Write, name: $"MSG_{idx}").WithWriteCallback((a, val) =>
            {
                if (idx == 0)
                {
                    HandleMsgWrite((uint)val);
                }
            })));

            // Reads return verifyResult, which only ExecuteVerify and Reset change.
            this.DefineMany(Registers.MldsaVerifyResult, (uint)verifyResult.Length, (register, idx) => register.WithValueField(0, 32, FieldMode.Read, name: $"VERIFY_RES_{idx}", valueProviderCallback: _ => verifyResult[idx]));

            this.DefineMany(Registers.MldsaExternalMu, (uint)mldsaExternalMu.Length, (register, idx) => (register.WithValueField(0, 32, out mldsaExternalMu[idx], FieldMode.Write, name: $"EXTERNAL_MU_{idx}")));

            // The reset value 0xF marks all four bytes of a streamed word as valid, so streaming
            // continues until software writes a smaller strobe.
            Registers.MldsaMessageStrobe.Define(this, 0xF)
                   .WithValueField(0, 4, out messageStrobe, FieldMode.Write, name: "STROBE")
                   .WithReservedBits(4, 28)
                   ;

            // The 8-bit width limits the context to 0..255 bytes, which fits within the 64 CTX
            // words (256 bytes).
            Registers.MldsaCtxConfig.Define(this)
                    .WithValueField(0, 8, out contextSize, FieldMode.Write, name: "CTX_SIZE")
                    .WithReservedBits(8, 24)
                    ;

            this.DefineMany(Registers.MldsaCtx, (uint)mldsaContext.Length, (register, idx) => (register.WithValueField(0, 32, out mldsaContext[idx], FieldMode.Write, name: $"CTX_{idx}")));

            // This is readable and writable because keygen writes the generated public key here,
            // and verify decodes whatever software has written.
            this.DefineMany(Registers.MldsaPubkey, (uint)pubKey.Length, (register, idx) => (register.WithValueField(0, 32, FieldMode.Read | FieldMode.Write, name: $"PUBKEY_{idx}",
                writeCallback: (_, val) => pubKey[idx] = (uint)val,
                valueProviderCallback: _ => pubKey[idx])));

            this.DefineMany(Registers.MldsaSignature, (uint)signature.Length, (register, idx) => (register.WithValueField(0, 32, FieldMode.Read | FieldMode.Write, name: $"SIGNATURE_{idx}",
                writeCallback: (_, val) => signature[idx] = (uint)val,
                valueProviderCallback: _ => signature[idx])));

            // Keygen fills this, or zeroes it when the seed came from the key vault.
            this.DefineMany(Registers.MldsaPrivkeyOut, (uint)privKeyOut.Length, (register, idx) => (register.WithValueField(0, 32, FieldMode.Read, name: $"PRIVKEY_OUT_{idx}", valueProviderCallback: _ => privKeyOut[idx])));
            this.DefineMany(Registers.MldsaPrivkeyIn, (uint)privKeyIn.Length, (register, idx) => (register.WithValueField(0, 32, FieldMode.Write, name: $"PRIVKEY_IN_{idx}", writeCallback: (_, val) => privKeyIn[idx] = (uint)val)));

            // Key Vault Interface
            Registers.KeyvaultMldsaSeedReadControl.Define(this)
                .WithFlag(0, FieldMode.Write, writeCallback: (_, val) => { if (val) HandleKvSeedRead(); }, name: "read_en")
                .WithValueField(1, 5, out keyvaultReadEntry, FieldMode.Read | FieldMode.Write, name: "read_entry")
                .WithTaggedFlag("pcr_hash_extend", 6)
                .WithReservedBits(7, 25)
                ;

            // READY always reads true because the vault read completes inside the write. VALID is
            // set after every read attempt, whether it succeeded or failed, and is cleared only by
            // reset.
            Registers.KeyvaultMldsaSeedReadStatus.Define(this)
                .WithFlag(0, FieldMode.Read, valueProviderCallback: _ => true, name: "READY")
                .WithFlag(1, out keyvaultStatusValid, FieldMode.Read, name: "VALID")
                .WithEnumField(2, 8, out keyvaultStatusError, FieldMode.Read, name: "ERROR")
                .WithReservedBits(10, 22)
                ;

            // Interrupt Interface
            Registers.GlobalInterruptEnable.Define(this)
                .WithFlag(0, out errorGlobalEnable, name: "error_en")
                .WithFlag(1, out notificationGlobalEnable, name: "notif_en")
                .WithReservedBits(2, 30)
                .WithChangeCallback((a, _) => UpdateInterrupts())
                ;

            // Changes to this or the other enable registers recompute the interrupt lines at once.
            Registers.ErrorInterruptEnable.Define(this)
                .WithFlag(0, out errorInternalEnable, name: "error_internal_en")
                .WithReservedBits(1, 31)
                .WithChangeCallback((a, _) => UpdateInterrupts())
                ;

            Registers.NotificationInterruptEnable.Define(this)
                .WithFlag(0, out notificationCmdDoneEnable, name: "notif_cmd_done_en")
                .WithReservedBits(1, 31)
                .WithChangeCallback((a, _) => UpdateInterrupts())
                ;

            // These aggregate flags are read-only mirrors that UpdateInterrupts writes.
            Registers.ErrorGlobalInterrupt.Define(this)
                .WithFlag(0, out errorGlobalStatus, FieldMode.Read, name: "agg_sts")
                .WithReservedBits(1, 31)
                ;

            Registers.NotificationGlobalInterrupt.Define(this)
                .WithFlag(0, out notificationGlobalStatus, FieldMode.Read, name: "agg_sts")
                .WithReservedBits(1, 31)
                ;

            // Writing 1 clears the sticky status, and the change callback then drops the output
            // line.
            Registers.ErrorInternalInterrupt.Define(this)
                .WithFlag(0, out errorInternalStatus, FieldMode.Read | FieldMode.WriteOneToClear, name: "error_internal_sts")
                .WithReservedBits(1, 31)
                .WithChangeCallback((a, _) => UpdateInterrupts())
                ;

            Registers.NotificationInternalInterrupt.Define(this)
                .WithFlag(0, out notificationCmdDoneStatus, FieldMode.Read | FieldMode.WriteOneToClear, name: "notif_cmd_done_sts")
                .WithReservedBits(1, 31)
                .WithChangeCallback((a, _) => UpdateInterrupts())
                ;

            // Software can raise the error status itself. The counter stops at uint.MaxValue
            // instead of wrapping.
            Registers.ErrorInterruptTrigger.Define(this)
                .WithFlag(0, FieldMode.Write, writeCallback: (_, val) => { if (val) { errorInternalStatus.Value = true; if (errorCount.Value < uint.MaxValue) { errorCount.Value++; } UpdateInterrupts(); } }, name: "error_internal_trig")
                .WithReservedBits(1, 31)
                ;

            Registers.NotifInterruptTrigger.Define(this)
                .WithFlag(0, FieldMode.Write, writeCallback: (_, val) => { if (val) { notificationCmdDoneStatus.Value = true; if (notificationCount.Value < uint.MaxValue) { notificationCount.Value++; } UpdateInterrupts(); } }, name: "notif_cmd_done_trig")
                .WithReservedBits(1, 31)
                ;

            // Software may overwrite these counters. The Trigger*Interrupt methods and the trigger
            // registers increment them.
            Registers.ErrorInternalInterruptCount.Define(this).WithValueField(0, 32, out errorCount, name: "cnt"); // Read & Write
            Registers.NotifCmdDoneInterruptCount.Define(this).WithValueField(0, 32, out notificationCount, name: "cnt"); // Read & Write
            Registers.ErrorInternalInterruptCountIncrement.Define(this).WithTag("pulse", 0, 32); // Write
            Registers.NotificationCmdDoneInterruptCountIncrement.Define(this).WithTag("pulse", 0, 32); // Write

            // MLKEM Control / Status (only the READY bit)

            this.DefineMany(Registers.MlkemName, 2, (register, idx) => register.WithValueField(0, 32, FieldMode.Read, name: $"NAME_{idx}", valueProviderCallback: _ => (uint)(MlkemCoreName >> (32 * idx))));
            // Mirrors the MLDSA name and version registers, taking one 32-bit half of a 64-bit
            // constant per word.
            this.DefineMany(Registers.MlkemVersion, 2, (register, idx) => register.WithValueField(0, 32, FieldMode.Read, name: $"VERSION_{idx}", valueProviderCallback: _ => (uint)(MlkemCoreVersion >> (32 * idx))));

            // READY is constant false.
            Registers.MlkemStatus.Define(this)
                   .WithFlag(0, FieldMode.Read, valueProviderCallback: _ => false, name: "READY")
                   .WithReservedBits(1, 31)
                   ;
        }


        /// <summary>
        /// Zeroize resets the whole peripheral, not just the key material, so interrupt enables and
        /// counters also return to their reset values.
        /// </summary>
        private void MldsaZeroize()
        {
            this.Log(LogLevel.Info, "MLDSA zeroize requested");
            Reset();
        }

        /// <summary>
        /// This reads the PCR_SIGN and STREAM_MSG flags from the same control write that carried
        /// the command, because those fields are latched before the write callback runs.
        /// </summary>
        private void HandleCommand(MldsaCommand command)
        {
            if (command == MldsaCommand.None) return;

            // In this case the command is rejected without touching any buffer. READY stays false
            // and VALID and ERROR are set, so software sees a completed but failed operation.
            if (platformConfigurationRegistersSign.Value && command != MldsaCommand.KeygenAndSign)
            {
                this.Log(LogLevel.Warning, "PCR_SIGN asserted for command other than KeygenAndSign: {0}", command);
                mldsaReady.Value = false;
                mldsaValid.Value = true;
                mldsaError.Value = true;
                TriggerErrorInterrupt();
                return;
            }

            // Keygen never streams, even with STREAM_MSG set, because it takes no message. Any
            // other command falls through to immediate execution.
            if (streamMessage.Value && (command == MldsaCommand.Sign || command == MldsaCommand.Verify || command == MldsaCommand.KeygenAndSign))
            {
                this.Log(LogLevel.Debug, "Entering message streaming mode for command {0}", command);
                pendingCommand = command;
                streamedMessage.Clear();
                mldsaReady.Value = false;
                mldsaValid.Value = false;
                mldsaStreamReady.Value = true;
            }
            else
            {
                // A non-streamed message is always the full 16 MSG words, which is 64 bytes.
                ExecuteOperation(command, ToBytes(mldsaMessage).ToArray());
            }
        }

        /// <summary>
        /// Each MSG_0 write contributes bytes in strobe order. Example: strobe 0b0011 with value
        /// 0xDDCCBBAA appends 0xAA and then 0xBB. Because the count stops at the first clear bit,
        /// strobe 0b0101 takes only one byte, and strobe 0 takes none.
        /// </summary>
        private void HandleMsgWrite(uint value)
        {
            if (!mldsaStreamReady.Value) return;

            var strobe = messageStrobe.Value;
            // Count the consecutive low set bits in strobe
            var bytesToTake = 0;
            while ((strobe & 1) != 0)
            {
                bytesToTake++;
                strobe >>= 1;
            }

            for (var i = 0; i < bytesToTake; i++)
            {
                streamedMessage.Add((byte)(value >> (i * 8)));
            }

            // This is the last strobe
            if (messageStrobe.Value != 0b1111)
            {
                // Any strobe other than all four bytes ends the message, including 0, which adds
                // no bytes. The operation then runs on everything gathered, and the buffer is
                // emptied for the next stream.
                mldsaStreamReady.Value = false;
                ExecuteOperation(pendingCommand, streamedMessage.ToArray());
                pendingCommand = MldsaCommand.None;
                streamedMessage.Clear();
            }
        }

        /// <summary>
        /// Clearing READY, VALID and ERROR first lets the sub-operations signal failure just by
        /// setting mldsaError. Any exception they throw is caught below and treated the same way.
        /// </summary>
        private void ExecuteOperation(MldsaCommand command, byte[] messageBytes)
        {
            mldsaReady.Value = false;
            mldsaValid.Value = false;
            mldsaError.Value = false;

            try
            {
                switch (command)
                {
                    case MldsaCommand.Keygen:
                        ExecuteKeygen();
                        break;
                    case MldsaCommand.Sign:
                        ExecuteSign(messageBytes, false);
                        break;
                    case MldsaCommand.Verify:
                        ExecuteVerify(messageBytes);
                        break;
                    case MldsaCommand.KeygenAndSign:
                        ExecuteKeygen();
                        // Signing only runs if keygen did not flag an error, and it passes true so
                        // that it uses the key just generated.
                        if (!mldsaError.Value)
                        {
                            ExecuteSign(messageBytes, true);
                        }
                        break;
                    default:
                        this.Log(LogLevel.Warning, "Unknown MLDSA command: {0}", command);
                        break;
                }
            }
            catch (Exception e)
            {
                // For example, this handles the exception FixedSecureRandom throws when the signer
                // asks for more than the 32 supplied random bytes.
                this.Log(LogLevel.Error, "Error during MLDSA {0} execution: {1}", command, e.Message);
                mldsaError.Value = true;
            }

            // The order is VALID, then the interrupt, then READY. A handler running on the
            // interrupt therefore sees VALID and ERROR already settled while READY is still clear.
            mldsaValid.Value = true;
            if (mldsaError.Value)
            {
                TriggerErrorInterrupt();
            }
            else
            {
                TriggerNotifInterrupt();
            }

            mldsaReady.Value = true;
        }

        /// <summary>
        /// The key is derived from the 32-byte seed (8 words via ToBytes). The public key is
        /// written to pubKey, and the derived key stays in currentPrivateKey so that KeygenAndSign
        /// can sign without re-encoding it.
        /// </summary>
        private void ExecuteKeygen()
        {
            var seedBytes = ToBytes(mldsaSeed).ToArray();
            this.Log(LogLevel.Debug, "Executing MLDSA Keygen (seed from KV: {0})", keyvaultStatusValid.Value);

            // With PCR_SIGN set, keygen fails here. KeygenAndSign then skips signing because
            // mldsaError is set.
            if (platformConfigurationRegistersSign.Value)
            {
                this.ErrorLog("PCR signing is not yet implemented");
                mldsaError.Value = true;
                return;
            }

            var key = MLDsaPrivateKeyParameters.FromSeed(MLDsaParameters.ml_dsa_87, seedBytes);

            BitHelper.ToUintAndCopy(key.GetPublicKeyEncoded(), pubKey);

            // keyvaultStatusValid stays set after any vault read until reset, so even a seed
            // written later by software hides PRIVKEY_OUT.
            if (keyvaultStatusValid.Value)
            {
                // Seed was provided by keyvault, the user shouldn't see the whole key
                Array.Clear(privKeyOut);

            }
            else
            {
                BitHelper.ToUintAndCopy(key.GetEncoded(), privKeyOut);
            }

            currentPrivateKey = key;
        }

        /// <summary>
        /// If the key fails to decode, this returns with ERROR set and leaves the signature
        /// registers unchanged.
        /// </summary>
        private void ExecuteSign(byte[] messageBytes, bool useGeneratedKey)
        {
            this.Log(LogLevel.Debug, "Executing MLDSA Sign (message len: {0}, external_mu: {1})", messageBytes.Length, externalMu.Value);

            // Reconstruct private key
            MLDsaPrivateKeyParameters key;
            // The cached key is only used for KeygenAndSign or PCR signing. A plain Sign always
            // decodes PRIVKEY_IN, even right after a Keygen.
            if (currentPrivateKey != null && (useGeneratedKey || platformConfigurationRegistersSign.Value))
            {
                key = currentPrivateKey;
            }
            else
            {
                try
                {
                    key = MLDsaPrivateKeyParameters.FromEncoding(MLDsaParameters.ml_dsa_87, ToBytes(privKeyIn).ToArray());
                }
                catch (Exception e)
                {
                    this.Log(LogLevel.Error, "Failed to decode MLDSA private key: {0}", e.Message);
                    mldsaError.Value = true;
                    return;
                }
            }

            var rnd = ToBytes(mldsaSignRnd).ToArray();
            // If all 32 SIGN_RND bytes are zero, signing is deterministic. Otherwise exactly those
            // bytes are fed to the signer as its randomness.
            var deterministic = rnd.All(b => b == 0);

            var signer = new MLDsaSigner(MLDsaParameters.ml_dsa_87, deterministic);

            ICipherParameters paramsToUse = key;
            if (!deterministic)
            {
                // FixedSecureRandom replays the 32 bytes in order and throws if the signer
                // requests more than remain.
                paramsToUse = new ParametersWithRandom(paramsToUse, new FixedSecureRandom(rnd));
            }

            // The context is taken from the start of the CTX byte stream. Example: with CTX_SIZE
            // 5, the context is the four bytes of CTX_0 plus the first byte of CTX_1. A size of 0
            // adds no context parameters at all.
            var context = ToBytes(mldsaContext).Take((int)contextSize.Value).ToArray();
            if (contextSize.Value > 0)
            {
                paramsToUse = new ParametersWithContext(paramsToUse, context);
            }

            signer.Init(true, paramsToUse);

            // With EXTERNAL_MU set, InjectExternalMu only flags an error, but GenerateSignature
            // still runs and writes a signature. ExecuteOperation then reports the operation as
            // failed.
            if (externalMu.Value)
            {
                InjectExternalMu(signer, ToBytes(mldsaExternalMu).ToArray());
            }
            else
            {
                signer.BlockUpdate(messageBytes);
            }

            var sig = signer.GenerateSignature();

            // The generated signature is spread across the SIGNATURE words.
            BitHelper.ToUintAndCopy(sig, signature);
        }

        /// <summary>
        /// Verify reads the PUBKEY and SIGNATURE registers as software last wrote them. It reports
        /// the outcome through VERIFY_PASS and VERIFY_RES rather than through ERROR, which is set
        /// only when the key fails to decode or EXTERNAL_MU is requested.
        /// </summary>
        private void ExecuteVerify(byte[] messageBytes)
        {
            this.Log(LogLevel.Debug, "Executing MLDSA Verify (message len: {0}, external_mu: {1})", messageBytes.Length, externalMu.Value);

            // VERIFY_PASS is cleared up front, so an early return leaves it false.
            mldsaVerifyPass.Value = false;

            MLDsaPublicKeyParameters key;
            try
            {
                key = MLDsaPublicKeyParameters.FromEncoding(MLDsaParameters.ml_dsa_87, ToBytes(pubKey).ToArray());
            }
            catch (Exception e)
            {
                this.Log(LogLevel.Error, "Failed to decode MLDSA public key: {0}", e.Message);
                mldsaError.Value = true;
                return;
            }

            // Randomness plays no part in verification, so the deterministic flag is passed
            // without any random parameters.
            var signer = new MLDsaSigner(MLDsaParameters.ml_dsa_87, true);
            if (contextSize.Value > 0)
            {
                var context = ToBytes(mldsaContext).Take((int)contextSize.Value).ToArray();
                signer.Init(false, new ParametersWithContext(key, context));
            }
            else
            {
                signer.Init(false, key);
            }

            if (externalMu.Value)
            {
                InjectExternalMu(signer, ToBytes(mldsaExternalMu).ToArray());
            }

            signer.BlockUpdate(messageBytes);

            var sigBytes = ToBytes(signature).ToArray();
            var result = false;
            try
            {
                // The 1157 signature words hold 4628 bytes, and only the first 4627 are passed to
                // the verifier, so the final byte of the last word is ignored.
                result = signer.VerifySignature(sigBytes[..FipsSignatureBytes]);
            }
            catch(Exception e)
            {
                this.Log(LogLevel.Error, "Verification failed due to an error: {0}", e.Message);
                result = false;
            }

            this.Log(LogLevel.Debug, "MLDSA Verification status: {0}", result ? "passed" : "failed");
            mldsaVerifyPass.Value = result;

            // On a pass, VERIFY_RES holds the first 16 signature words. On a failure it holds
            // their bitwise complement, so a match against the signature's start can be checked
            // without reading VERIFY_PASS.
            for (int i = 0; i < 16; i++)
            {
                verifyResult[i] = result ? signature[i] : ~signature[i];
            }
        }

        /// <summary>
        /// This never processes the mu bytes. It only logs an error and sets ERROR, so every
        /// operation run with EXTERNAL_MU set completes with ERROR.
        /// </summary>
        private void InjectExternalMu(MLDsaSigner signer, byte[] _)
        {
            this.Log(LogLevel.Error, "External MU mode is not currently supported");
            mldsaError.Value = true;
        }

        /// <summary>
        /// The read happens at once during the register write. The entry is taken from read_entry,
        /// and only keys allowed for the ML-DSA seed destination are returned.
        /// </summary>
        private void HandleKvSeedRead()
        {
            this.Log(LogLevel.Debug, "Key Vault seed read triggered from entry {0}", keyvaultReadEntry.Value);
            if (keyVault.TryGetKey((uint)keyvaultReadEntry.Value, out var key, Caliptra_KeyVault.DestinationCode.MldsaSeed))
            {
                for (int i = 0; i < MLDSA_SEED_SIZE_WORDS; ++i)
                {
                    // The words are stored in reverse order, so key word 0 lands in the last seed
                    // word (index 7) and key word 7 in seed word 0.
                    mldsaSeed[mldsaSeed.Length - i - 1] = key[i];
                }
                keyvaultStatusError.Value = KeyVaultOperationStatus.Success;
            }
            else
            {
                keyvaultStatusError.Value = KeyVaultOperationStatus.ReadFail;
                TriggerErrorInterrupt();
            }
            // VALID is set on failure too, so software must also check the ERROR field.
            keyvaultStatusValid.Value = true;
        }

        /// <summary>
        /// Unlike the software trigger register, this increments the counter by 1 without any upper
        /// limit check.
        /// </summary>
        private void TriggerNotifInterrupt()
        {
            notificationCmdDoneStatus.Value = true;
            notificationCount.Value += 1;
            UpdateInterrupts();
        }

        private void TriggerErrorInterrupt()
        {
            errorInternalStatus.Value = true;
            errorCount.Value += 1;
            UpdateInterrupts();
        }

        /// <summary>
        /// Each output line is the AND of its sticky status, its per-source enable and its global
        /// enable. For example, a pending error with error_en clear keeps ErrorInterrupt low until
        /// the enable is written, and the change callback then raises it.
        /// </summary>
        private void UpdateInterrupts()
        {
            var err = errorInternalStatus.Value && errorInternalEnable.Value && errorGlobalEnable.Value;
            var notif = notificationCmdDoneStatus.Value && notificationCmdDoneEnable.Value && notificationGlobalEnable.Value;

            errorGlobalStatus.Value = err;
            notificationGlobalStatus.Value = notif;

            ErrorInterrupt.Set(err);
            NotificationInterrupt.Set(notif);
        }

        /// <summary>
        /// These lines are driven only by UpdateInterrupts.
        /// </summary>
        public GPIO ErrorInterrupt { get; } = new GPIO();
        public GPIO NotificationInterrupt { get; } = new GPIO();

        /// <summary>
        /// These register-field arrays are filled by the out parameters in DefineRegisters, and
        /// ToBytes reads them directly when an operation runs.
        /// </summary>
        private readonly IValueRegisterField[] mldsaSignRnd = new IValueRegisterField[8];
        private readonly IValueRegisterField[] mldsaMessage = new IValueRegisterField[16];
        private readonly IValueRegisterField[] mldsaExternalMu = new IValueRegisterField[16];
        private readonly IValueRegisterField[] mldsaContext = new IValueRegisterField[64];

        /// <summary>
        /// These plain word buffers back registers whose values are produced by the operations or
        /// copied from register writes. Reset clears them explicitly.
        /// </summary>
        private readonly uint[] pubKey = new uint[PubKeyWords];
        private readonly uint[] signature = new uint[SigWords];
        private readonly uint[] privKeyOut = new uint[PrivKeyWords];
        private readonly uint[] privKeyIn = new uint[PrivKeyWords];
        /// <summary>
        /// VERIFY_RES mirrors only the first 16 signature words.
        /// </summary>
        private readonly uint[] verifyResult = new uint[16];
        private readonly uint[] mldsaSeed = new uint[MLDSA_SEED_SIZE_WORDS];

        /// <summary>
        /// This collects streamed message bytes between the command write and the final partial
        /// strobe.
        /// </summary>
        private readonly List<byte> streamedMessage = new ();
        
        private IFlagRegisterField platformConfigurationRegistersSign;
        private IFlagRegisterField externalMu;
        private IFlagRegisterField streamMessage;

        private IFlagRegisterField mldsaReady;
        private IFlagRegisterField mldsaValid;
        private IFlagRegisterField mldsaStreamReady;
        private IFlagRegisterField mldsaError;
        private IFlagRegisterField mldsaVerifyPass;

        private IValueRegisterField messageStrobe;

        private IValueRegisterField contextSize;

        private IValueRegisterField keyvaultReadEntry;
        private IFlagRegisterField keyvaultStatusValid;
        private IEnumRegisterField<KeyVaultOperationStatus> keyvaultStatusError;

        private IFlagRegisterField errorGlobalEnable;
        private IFlagRegisterField notificationGlobalEnable;
        private IFlagRegisterField errorInternalEnable;
        private IFlagRegisterField notificationCmdDoneEnable;
        private IFlagRegisterField errorGlobalStatus;
        private IFlagRegisterField notificationGlobalStatus;
        private IFlagRegisterField errorInternalStatus;
        private IFlagRegisterField notificationCmdDoneStatus;
        private IValueRegisterField errorCount;
        private IValueRegisterField notificationCount;

        /// <summary>
        /// This holds the command while streaming mode is active. It returns to None once the
        /// stream completes.
        /// </summary>
        private MldsaCommand pendingCommand = MldsaCommand.None;

        /// <summary>
        /// A SecureRandom that hands out a fixed byte array sequentially. This makes a non-zero
        /// SIGN_RND reproduce the same signature for the same inputs.
        /// </summary>
        private class FixedSecureRandom : SecureRandom
        {
            public FixedSecureRandom(byte[] data)
            {
                this.data = data;
                index = 0;
            }

            public override void NextBytes(byte[] bytes)
            {
                NextBytes(bytes, 0, bytes.Length);
            }

            public override void NextBytes(byte[] buf, int off, int len)
            {
                // Requests that run past the end of the data throw rather than wrap around or pad.
                if (len + index > data.Length)
                {
                    throw new IndexOutOfRangeException("Not enough random data for the engine");
                }

                Array.Copy(data, index, buf, off, len);
                index += len;
            }

            public override void NextBytes(Span<byte> buffer)
            {
                if (buffer.Length + index > data.Length)
                {
                    throw new IndexOutOfRangeException("Not enough random data for the engine");
                }

                data[index..(index + buffer.Length)].CopyTo(buffer);
                index += buffer.Length;
            }

            private int index;
            private readonly byte[] data;
        }

        /// <summary>
        /// Set by keygen and reused only by KeygenAndSign or PCR signing. Reset clears it.
        /// </summary>
        private MLDsaPrivateKeyParameters currentPrivateKey;
        private readonly Caliptra_KeyVault keyVault;

        /// <summary>
        /// Sizes in 32-bit words: 648 words is 2592 bytes for the public key, and 1224 words is
        /// 4896 bytes for the private key.
        /// </summary>
        private const int PubKeyWords = 648;
        /// <summary>
        /// 1157 words round the 4627-byte signature up to a whole word.
        /// </summary>
        private const int SigWords = 1157;
        private const int FipsSignatureBytes = 4627;
        private const int PrivKeyWords = 1224;
        private const int MLDSA_SEED_SIZE_WORDS = 8;

        /// <summary>
        /// These are exposed as two 32-bit words each through the NAME and VERSION registers.
        /// </summary>
        private const ulong MldsaCoreName = 0x3837412D44534D4C;
        private const ulong MldsaCoreVersion = 0x3100302E322E;
        private const ulong MlkemCoreName = 0x323431304D2D4B45;
        private const ulong MlkemCoreVersion = 0x3100302E322E;

        /// <summary>
        /// CTRL is 3 bits wide, so values 5 to 7 can also be written. They reach the default branch
        /// in ExecuteOperation, which logs a warning but still completes with VALID and the
        /// notification interrupt.
        /// </summary>
        private enum MldsaCommand
        {
            None = 0,
            Keygen = 1,
            Sign = 2,
            Verify = 3,
            KeygenAndSign = 4,
        }

        /// <summary>
        /// These values are reported in the key vault status ERROR field. This device only produces
        /// Success and ReadFail.
        /// </summary>
        private enum KeyVaultOperationStatus
        {
            Success = 0,
            ReadFail = 1,
            WriteFail = 2,
        }

        /// <summary>
        /// Byte offsets of each register or word array. Arrays are contiguous 32-bit words: for
        /// example, SEED at 0x58 has 8 words, ending just before SIGN_RND at 0x78.
        /// </summary>
        private enum Registers
        {
            // MLDSA Control Interface
            MldsaName = 0x0,
            MldsaVersion = 0x8,
            MldsaControl = 0x10,
            MldsaStatus = 0x14,
            AbrEntropy = 0x18,
            MldsaSeed = 0x58,
            MldsaSignRandom = 0x78,
            MldsaMessage = 0x98,
            MldsaVerifyResult = 0xd8,
            MldsaExternalMu = 0x118,
            MldsaMessageStrobe = 0x158,
            MldsaCtxConfig = 0x15C,
            MldsaCtx = 0x160,
            MldsaPubkey = 0x1000,
            MldsaSignature = 0x2000,
            MldsaPrivkeyOut = 0x4000,
            MldsaPrivkeyIn = 0x6000,
            // Key Vault Interface
            KeyvaultMldsaSeedReadControl = 0x8000,
            KeyvaultMldsaSeedReadStatus = 0x8004,
            // Interrupt Interface
            GlobalInterruptEnable = 0x8100,
            ErrorInterruptEnable = 0x8104,
            NotificationInterruptEnable = 0x8108,
            ErrorGlobalInterrupt = 0x810c,
            NotificationGlobalInterrupt = 0x8110,
            ErrorInternalInterrupt = 0x8114,
            NotificationInternalInterrupt = 0x8118,
            ErrorInterruptTrigger = 0x811c,
            NotifInterruptTrigger = 0x8120,
            ErrorInternalInterruptCount = 0x8200,
            NotifCmdDoneInterruptCount = 0x8280,
            ErrorInternalInterruptCountIncrement = 0x8300,
            NotificationCmdDoneInterruptCountIncrement = 0x8304,
            // MLKEM Control Interface
            MlkemName = 0x9000,
            MlkemVersion = 0x9008,
            MlkemCtrl = 0x9010,
            MlkemStatus = 0x9014,
            MlkemSeedD = 0x9018,
            MlkemSeedZ = 0x9038,
            MlkemSharedKey = 0x9058,
            MlkemMsg = 0x9080,
            MlkemDecapsKey = 0xa000,
            MlkemEncapsKey = 0xb000,
            MlkemCiphertext = 0xb800,
            // Key Vault Interface
            KeyvaultMlkemSeedReadControl = 0xc000,
            KeyvaultMlkemSeedReadStatus = 0xc004,
            KeyvaultMlkemMessageReadControl = 0xc008,
            KeyvaultMlkemMessageReadStatus = 0xc00c,
            KeyvaultMlkemSharedkeyWriteControl = 0xc010,
            KeyvaultMlkemSharedkeyWriteStatus = 0xc014,
        }
    }
}
