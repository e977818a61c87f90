/*
 * Models a memory-mapped neural-network accelerator that runs a command queue read from the system
 * bus. A write of 1 to the run bit of the command register calls ExecuteCommandStream, which walks
 * the queue inside that same write. Setter commands fill a CommandRegisterState; operation
 * commands (convolution, depthwise, pooling, elementwise, DMA) use those values to read
 * feature-map tiles through the base-pointer regions into byte buffers, compute each output
 * element, rescale it, pass it through the fused activation, and write the output tiles back.
 * OP_STOP ends the queue and raises the IRQ. Any error sets the sticky parse-error flag, which
 * blocks further submissions until a reset. A shared byte buffer receives internal DMA data and
 * holds the activation lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;

using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.DMA;
using Pelvito.Renode.Utilities;

namespace Pelvito.Renode.Peripherals.ARM_Ethos
{
    /// <summary>
    /// Exposes 0x1000 bytes of 32-bit registers. All command processing happens inside the register
    /// write that starts the queue, and each return path of ExecuteCommandStream clears the running
    /// state again, so a guest polling the state bit finds it clear once that write returns.
    /// </summary>
    public class ARM_EthosU55 : BasicDoubleWordPeripheral, IKnownSize
    {
        /// <summary>
        /// Only 128 or 256 MACs per cycle are accepted; any other value aborts construction. The
        /// chosen value sets the shared buffer size and the macs_per_cc code in CONFIG.
        /// </summary>
        public ARM_EthosU55(IMachine machine, int macsPerCycle = 256) : base(machine)
        {
            switch(macsPerCycle)
            {
                case 128:
                case 256:
                    this.macsPerCycle = macsPerCycle;
                    // 128 MACs gives 24 * 1024 = 24576 bytes and 256 MACs gives 49152 bytes.
                    // CONFIG.shram_size therefore reads 24 or 48, and ValidateOperationRegisters
                    // takes the accumulator end as that size minus 2 (22 or 46).
                    sharedBuffer = new byte[(macsPerCycle == 128 ? 24 : 48) * 1024];

                    IRQ = new GPIO();
                    // The DMA engine on the system bus serves only transfers between two external
                    // regions; internal transfers copy straight into sharedBuffer.
                    dmaEngine = new DmaEngine(machine.GetSystemBus(this));

                    // Registers must be defined before Reset, because Reset calls
                    // UpdateInterrupts, which reads the irqRaised field that DefineRegisters
                    // assigns.
                    DefineRegisters();
                    Reset();
                    break;
                default:
                    throw new ConstructionException("Ethos-U55 supports 128 or 256 MACs per cycle");
            }
        }

        /// <summary>
        /// Returns register fields to their reset values, replaces all command parameters with
        /// zeros and zeroes the shared buffer, which also erases any lookup tables and internally
        /// DMA-copied data. The IRQ line then follows the reset value of irq_raised.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            // A fresh state sets every field to zero. The "M1" fields then describe a size of 1,
            // because users add 1 to them.
            commandRegisters = new();
            Array.Clear(sharedBuffer);
            UpdateInterrupts();
        }

        public long Size => 0x1000;

        public GPIO IRQ { get; }

        /// <summary>
        /// Called from the write callback of the Reset register. The pending CSL/CPL values are
        /// captured first because Reset() returns those fields to their defaults as well. Both the
        /// pending and the active copies are then set from the captured values, so PROT reports the
        /// levels that were requested.
        /// </summary>
        private void SoftReset()
        {
            var securityLevel = pendingSecurityLevel.Value;
            var privilegeLevel = pendingPrivilegeLevel.Value;
            Reset();
            pendingSecurityLevel.Value = securityLevel;
            pendingPrivilegeLevel.Value = privilegeLevel;
            activeSecurityLevel.Value = securityLevel;
            activePrivilegeLevel.Value = privilegeLevel;
        }

        /// <summary>
        /// Called on writes to QBASE0, QBASE1 or QSIZE. When the NPU is not running,
        /// cmd_end_reached is cleared, so STATUS no longer reports an end for a queue that has just
        /// been reconfigured.
        /// </summary>
        private void QueueUpdated()
        {
            if(!isRunning.Value)
            {
                commandEndReached.Value = false;
            }
        }

        /// <summary>
        /// The IRQ line is a level that mirrors STATUS.irq_raised. OP_STOP and OP_IRQ set it, and
        /// the clear_irq bit of the command register clears it.
        /// </summary>
        private void UpdateInterrupts()
        {
            IRQ.Set(irqRaised.Value);
        }

        /// <summary>
        /// Joins two 32-bit registers into a 64-bit address. For example, QBASE1 = 0x1 and QBASE0 =
        /// 0x2000 give 0x1_0000_2000.
        /// </summary>
        private ulong QueueBaseAddress => queueBase0.Value | ((ulong)queueBase1.Value << 32);

        /// <summary>
        /// Places the 16-bit command parameter above the 32-bit payload to form a 48-bit value. For
        /// example, parameter 0x0001 with payload 0x80000000 gives 0x1_8000_0000.
        /// </summary>
        private static ulong Extend48(ushort parameter, uint payload) => ((ulong)parameter << 32) | payload;
        /// <summary>
        /// Same 48-bit value with bit 47 taken as the sign, so strides can be negative. For
        /// example, parameter 0xFFFF with payload 0xFFFFFFF0 gives -16.
        /// </summary>
        private static long SignExtend48(ushort parameter, uint payload) => (long)BitHelper.SignExtend(Extend48(parameter, payload), 48);

        /// <summary>
        /// Handles CMD0 words whose opcode is 0x100 or above by storing the 16-bit parameter in the
        /// matching field. It returns false for any opcode it does not list, and the caller turns
        /// that into a parse error.
        /// </summary>
        private bool SetRegister(CommandOpcode opcode, ushort parameter)
        {
            switch(opcode)
            {
                case CommandOpcode.SetIfmPadTop: commandRegisters.IfmPadTop = parameter; break;
                case CommandOpcode.SetIfmPadLeft: commandRegisters.IfmPadLeft = parameter; break;
                case CommandOpcode.SetIfmPadRight: commandRegisters.IfmPadRight = parameter; break;
                case CommandOpcode.SetIfmPadBottom: commandRegisters.IfmPadBottom = parameter; break;
                case CommandOpcode.SetIfmDepthM1: commandRegisters.IfmDepthM1 = parameter; break;
                case CommandOpcode.SetIfmPrecision: commandRegisters.IfmPrecision = parameter; break;
                case CommandOpcode.SetIfmUpscale: commandRegisters.IfmUpscale = parameter; break;
                case CommandOpcode.SetIfmZeroPoint: commandRegisters.IfmZeroPoint = parameter; break;
                case CommandOpcode.SetIfmWidth0M1: commandRegisters.IfmWidth0M1 = parameter; break;
                case CommandOpcode.SetIfmHeight0M1: commandRegisters.IfmHeight0M1 = parameter; break;
                case CommandOpcode.SetIfmHeight1M1: commandRegisters.IfmHeight1M1 = parameter; break;
                case CommandOpcode.SetIfmIbEnd: commandRegisters.IfmIbEnd = parameter; break;
                case CommandOpcode.SetIfmRegion: commandRegisters.IfmRegion = parameter; break;
                case CommandOpcode.SetOfmWidthM1: commandRegisters.OfmWidthM1 = parameter; break;
                case CommandOpcode.SetOfmHeightM1: commandRegisters.OfmHeightM1 = parameter; break;
                case CommandOpcode.SetOfmDepthM1: commandRegisters.OfmDepthM1 = parameter; break;
                case CommandOpcode.SetOfmPrecision: commandRegisters.OfmPrecision = parameter; break;
                case CommandOpcode.SetOfmBlkWidthM1: commandRegisters.OfmBlkWidthM1 = parameter; break;
                case CommandOpcode.SetOfmBlkHeightM1: commandRegisters.OfmBlkHeightM1 = parameter; break;
                case CommandOpcode.SetOfmBlkDepthM1: commandRegisters.OfmBlkDepthM1 = parameter; break;
                case CommandOpcode.SetOfmZeroPoint: commandRegisters.OfmZeroPoint = parameter; break;
                case CommandOpcode.SetOfmWidth0M1: commandRegisters.OfmWidth0M1 = parameter; break;
                case CommandOpcode.SetOfmHeight0M1: commandRegisters.OfmHeight0M1 = parameter; break;
                case CommandOpcode.SetOfmHeight1M1: commandRegisters.OfmHeight1M1 = parameter; break;
                case CommandOpcode.SetOfmRegion: commandRegisters.OfmRegion = parameter; break;
                case CommandOpcode.SetKernelWidthM1: commandRegisters.KernelWidthM1 = parameter; break;
                case CommandOpcode.SetKernelHeightM1: commandRegisters.KernelHeightM1 = parameter; break;
                case CommandOpcode.SetKernelStride: commandRegisters.KernelStride = parameter; break;
                case CommandOpcode.SetParallelMode: commandRegisters.ParallelMode = parameter; break;
                case CommandOpcode.SetAccFormat: commandRegisters.AccFormat = parameter; break;
                case CommandOpcode.SetActivation: commandRegisters.Activation = parameter; break;
                case CommandOpcode.SetActivationMin: commandRegisters.ActivationMin = parameter; break;
                case CommandOpcode.SetActivationMax: commandRegisters.ActivationMax = parameter; break;
                case CommandOpcode.SetWeightRegion: commandRegisters.WeightRegion = parameter; break;
                case CommandOpcode.SetScaleRegion: commandRegisters.ScaleRegion = parameter; break;
                case CommandOpcode.SetAbStart: commandRegisters.AbStart = parameter; break;
                case CommandOpcode.SetBlockdep: commandRegisters.Blockdep = parameter; break;
                case CommandOpcode.SetDma0SrcRegion: commandRegisters.Dma0SrcRegion = parameter; break;
                case CommandOpcode.SetDma0DstRegion: commandRegisters.Dma0DstRegion = parameter; break;
                case CommandOpcode.SetIfm2Broadcast: commandRegisters.Ifm2Broadcast = parameter; break;
                case CommandOpcode.SetIfm2Scalar: commandRegisters.Ifm2Scalar = parameter; break;
                case CommandOpcode.SetIfm2Precision: commandRegisters.Ifm2Precision = parameter; break;
                case CommandOpcode.SetIfm2ZeroPoint: commandRegisters.Ifm2ZeroPoint = parameter; break;
                case CommandOpcode.SetIfm2Width0M1: commandRegisters.Ifm2Width0M1 = parameter; break;
                case CommandOpcode.SetIfm2Height0M1: commandRegisters.Ifm2Height0M1 = parameter; break;
                case CommandOpcode.SetIfm2Height1M1: commandRegisters.Ifm2Height1M1 = parameter; break;
                case CommandOpcode.SetIfm2IbStart: commandRegisters.Ifm2IbStart = parameter; break;
                case CommandOpcode.SetIfm2Region: commandRegisters.Ifm2Region = parameter; break;
                default: return false;
            }
            // The logged position is QREAD, the byte offset of this command word inside the queue.
            this.Log(LogLevel.Debug, "{0} at +0x{1:X}: parameter 0x{2:X4}", opcode, queueReadOffset.Value, parameter);
            return true;
        }

        /// <summary>
        /// Handles CMD1 words. Base and DMA addresses become unsigned 48-bit values and strides
        /// become sign-extended 48-bit values. Lengths keep only the payload. It returns false for
        /// unlisted opcodes so the caller can report a parse error.
        /// </summary>
        private bool SetPayloadRegister(PayloadCommandOpcode opcode, uint payload, ushort parameter)
        {
            switch(opcode)
            {
                case PayloadCommandOpcode.SetIfmBase0: commandRegisters.IfmBase0 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfmBase1: commandRegisters.IfmBase1 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfmBase2: commandRegisters.IfmBase2 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfmBase3: commandRegisters.IfmBase3 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfmStrideX: commandRegisters.IfmStrideX = SignExtend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfmStrideY: commandRegisters.IfmStrideY = SignExtend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfmStrideC: commandRegisters.IfmStrideC = SignExtend48(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmBase0: commandRegisters.OfmBase0 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmBase1: commandRegisters.OfmBase1 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmBase2: commandRegisters.OfmBase2 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmBase3: commandRegisters.OfmBase3 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmStrideX: commandRegisters.OfmStrideX = SignExtend48(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmStrideY: commandRegisters.OfmStrideY = SignExtend48(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmStrideC: commandRegisters.OfmStrideC = SignExtend48(parameter, payload); break;
                case PayloadCommandOpcode.SetWeightBase: commandRegisters.WeightBase = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetWeightLength: commandRegisters.WeightLength = payload; break;
                case PayloadCommandOpcode.SetScaleBase: commandRegisters.ScaleBase = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetScaleLength: commandRegisters.ScaleLength = payload; break;
                case PayloadCommandOpcode.SetOfmScale:
                    // OFM_SCALE keeps the 32-bit multiplier from the payload and a 6-bit shift
                    // from the low parameter bits. For example, parameter 0x0047 gives shift 0x47
                    // & 0x3f = 7.
                    commandRegisters.OfmScale = payload;
                    commandRegisters.OfmScaleShift = (byte)(parameter & 0x3f);
                    break;
                case PayloadCommandOpcode.SetOpaScale:
                    commandRegisters.OpaScale = payload;
                    commandRegisters.OpaScaleShift = (byte)(parameter & 0x3f);
                    break;
                // OPB has no shift of its own. ScaleAddSubOperands uses OPA's shift even when it
                // scales operand B.
                case PayloadCommandOpcode.SetOpbScale: commandRegisters.OpbScale = payload; break;
                case PayloadCommandOpcode.SetDma0Src: commandRegisters.Dma0Src = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetDma0Dst: commandRegisters.Dma0Dst = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetDma0Len: commandRegisters.Dma0Len = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetDma0Skip0: commandRegisters.Dma0Skip0 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetDma0Skip1: commandRegisters.Dma0Skip1 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2Base0: commandRegisters.Ifm2Base0 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2Base1: commandRegisters.Ifm2Base1 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2Base2: commandRegisters.Ifm2Base2 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2Base3: commandRegisters.Ifm2Base3 = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2StrideX: commandRegisters.Ifm2StrideX = SignExtend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2StrideY: commandRegisters.Ifm2StrideY = SignExtend48(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2StrideC: commandRegisters.Ifm2StrideC = SignExtend48(parameter, payload); break;
                case PayloadCommandOpcode.SetWeight1Base: commandRegisters.Weight1Base = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetWeight1Length: commandRegisters.Weight1Length = payload; break;
                case PayloadCommandOpcode.SetScale1Base: commandRegisters.Scale1Base = Extend48(parameter, payload); break;
                case PayloadCommandOpcode.SetScale1Length: commandRegisters.Scale1Length = payload; break;
                default: return false;
            }
            this.Log(LogLevel.Debug, "{0} at +0x{1:X}: parameter 0x{2:X4}, payload 0x{3:X8}", opcode, queueReadOffset.Value, parameter, payload);
            return true;
        }

        /// <summary>
        /// Bit 8 of a DMA region register selects the internal shared buffer and the low 8 bits
        /// give the region index. An internal source is rejected. An internal destination is
        /// handled by IssueInternalDmaTransfer. Otherwise both ends are resolved through the base
        /// pointers and copied by the DMA engine with 32-bit accesses. Every failure path has
        /// already called ParseError, so the caller only needs to stop.
        /// </summary>
        private bool IssueDmaTransfer()
        {
            var sourceInternal = (commandRegisters.Dma0SrcRegion & 0x100) != 0;
            var destinationInternal = (commandRegisters.Dma0DstRegion & 0x100) != 0;
            if(sourceInternal)
            {
                ParseError("Internal DMA source is not supported on U55");
                return false;
            }

            if(destinationInternal)
            {
                return IssueInternalDmaTransfer();
            }

            if(!TryGetBufferAddress(commandRegisters.Dma0SrcRegion & 0xff, commandRegisters.Dma0Src, out var source, "DMA0 source")
                || !TryGetBufferAddress(commandRegisters.Dma0DstRegion & 0xff, commandRegisters.Dma0Dst, out var destination, "DMA0 destination"))
            {
                return false;
            }

            var sourcePlace = new Place(source);
            var destinationPlace = new Place(destination);
            // DMA0_LEN becomes the request size. Its upper bits beyond the int range are not kept
            // by the cast.
            var request = new Request(sourcePlace, destinationPlace, (int)commandRegisters.Dma0Len, TransferType.DoubleWord, TransferType.DoubleWord);
            this.Log(LogLevel.Debug, "Issuing DMA transfer: {0}", request);
            dmaEngine.IssueCopy(request);
            return true;
        }

        /// <summary>
        /// Copies from an external region into sharedBuffer at the offset DMA0_DST. The bounds test
        /// checks the length first and then compares dst with size - length, so dst + length is
        /// never computed and cannot wrap. For example, with a 24576-byte buffer and length 0x800,
        /// dst may be at most 0x5800. The copy finishes before the next command is parsed, so later
        /// lookup-table reads see the new bytes.
        /// </summary>
        private bool IssueInternalDmaTransfer()
        {
            var length = commandRegisters.Dma0Len;
            if(length > (ulong)sharedBuffer.Length || commandRegisters.Dma0Dst > (ulong)(sharedBuffer.Length - (long)length))
            {
                ParseError($"Internal DMA destination out of shared buffer bounds: 0x{commandRegisters.Dma0Dst:X}, length 0x{length:X}");
                return false;
            }
            // OR-ing source, destination and length tests all three low nibbles at once. For
            // example, src 0x100, dst 0x40 and length 0x18 OR to a value with 0x8 set, which is
            // rejected.
            if(((commandRegisters.Dma0Src | commandRegisters.Dma0Dst | length) & 0xf) != 0)
            {
                ParseError($"Internal DMA transfer is not 16-byte aligned: src 0x{commandRegisters.Dma0Src:X}, dst 0x{commandRegisters.Dma0Dst:X}, length 0x{length:X}");
                return false;
            }
            // The source is resolved with the full length, so both its first and its last byte are
            // checked for 64-bit address overflow.
            if(!TryGetBufferAddress(commandRegisters.Dma0SrcRegion & 0xff, commandRegisters.Dma0Src, out var source, "Internal DMA source", length))
            {
                return false;
            }
            sysbus.ReadBytes(source, (int)length, sharedBuffer, (int)commandRegisters.Dma0Dst);
            Logger.DebugLog(this, "Issued internal DMA transfer to 0x{0:X}, length 0x{1:X}", commandRegisters.Dma0Dst, length);
            return true;
        }

        /// <summary>
        /// Runs the whole queue inside the write to the run bit. Submissions are ignored while
        /// running and while cmd_parse_error or bus_status is set. Those flags are read-only here
        /// and return to their defaults only through a reset.
        /// </summary>
        private void ExecuteCommandStream()
        {
            if(isRunning.Value)
            {
                this.Log(LogLevel.Warning, "Ignoring command submission while running");
                return;
            }
            if(commandParseError.Value || busStatus.Value)
            {
                this.Log(LogLevel.Warning, "Ignoring command submission while the NPU is in an error state");
                return;
            }

            // QREAD is zeroed and the running state is set before validation. A QBASE or QSIZE
            // error then reports offset 0, and ParseError clears the running state it has just
            // set.
            queueReadOffset.Value = 0;
            isRunning.Value = true;

            // QBASE must be 4-byte aligned, like every command word.
            if((QueueBaseAddress & 3) != 0)
            {
                ParseError("QBASE address is not aligned");
                return;
            }

            // QSIZE must be non-zero, at most 0x1000000 bytes and a multiple of 4. Because of
            // this, a one-word CMD0 always fits in the bytes that remain.
            if(queueSize.Value == 0 || queueSize.Value > MaximumCommandBytes || (queueSize.Value & 3) != 0)
            {
                ParseError("Invalid QSIZE");
                return;
            }

            // stepSize holds the length of the previous command and is added at the top of the
            // loop. QREAD therefore still points at the current command while it runs, so errors
            // and logs report its offset, and a `continue` still advances correctly. On the first
            // pass it adds 0.
            uint stepSize = 0;
            var commandStream = sysbus.ReadBytes(QueueBaseAddress, (int)queueSize.Value);
            while(queueReadOffset.Value < (ulong)commandStream.Length)
            {
                queueReadOffset.Value += stepSize;
                // Landing exactly on the end means the queue was consumed without OP_STOP. The
                // loop exits to the final parse error.
                if((long)queueReadOffset.Value == commandStream.Length)
                {
                    break;
                }
                var command = BitConverter.ToUInt32(commandStream.AsSpan((int)queueReadOffset.Value, sizeof(uint)));
                // Bits 10..15 give the encoding. 0 means a one-word CMD0 and 0x10 means a two-word
                // CMD1, whose second word is a 32-bit payload.
                var encoding = BitHelper.GetValue(command, 10, 6);
                switch(encoding)
                {
                    case Cmd0Encoding:
                    case Cmd1Encoding:
                        break;
                    default:
                        ParseError($"Invalid command encoding: 0x{encoding:X}");
                        return;
                }
                var commandLength = encoding == Cmd0Encoding ? 4u : 8u;
                // Only a CMD1 can run past the end: 8 bytes are needed when only 4 may remain.
                if(queueReadOffset.Value + commandLength > (ulong)commandStream.Length)
                {
                    ParseError("Truncated CMD1 payload");
                    return;
                }
                stepSize = commandLength;

                // The opcode is in bits 0..9 and the parameter in bits 16..31. For example, the
                // word 0x00030105 has encoding 0, opcode 0x105 (SetIfmPrecision) and parameter 3.
                var opcode = BitHelper.GetValue(command, 0, 10);
                var parameter = (ushort)BitHelper.GetValue(command, 16, 16);
                if(encoding == Cmd0Encoding)
                {
                    this.Log(LogLevel.Noisy, "U55 CMD0 at +0x{0:X}: opcode=0x{1:X}, parameter=0x{2:X}",
                        queueReadOffset.Value, opcode, parameter);
                    // CMD0 opcodes from 0x100 upward are parameter setters and lower opcodes are
                    // operations. `continue` skips the operation switch.
                    if(opcode >= 0x100)
                    {
                        if(!SetRegister((CommandOpcode)opcode, parameter)) { ParseError($"Unknown CMD0 SET opcode +0x{opcode:X}"); return; }
                        continue;
                    }

                    switch((CommandOpcode)opcode)
                    {
                        // These waits and the PMU mask are accepted and do nothing. Every
                        // operation and DMA copy issued here has finished before the next command
                        // is parsed.
                        case CommandOpcode.OpDmaWait:
                        case CommandOpcode.OpKernelWait:
                        case CommandOpcode.OpPmuMask:
                            break;
                        // Ends the queue. The running state is cleared, cmd_end_reached and
                        // irq_raised are set, the parameter is OR-ed into the IRQ history and the
                        // line is updated. Words after OP_STOP are never read.
                        case CommandOpcode.OpStop:
                            isRunning.Value = false;
                            commandEndReached.Value = true;
                            irqRaised.Value = true;
                            irqHistoryMask.Value |= parameter;
                            UpdateInterrupts();
                            return;
                        // Raises the same interrupt as OP_STOP but keeps processing, so several
                        // OP_IRQ parameters can accumulate in irq_history_mask.
                        case CommandOpcode.OpIrq:
                            irqRaised.Value = true;
                            irqHistoryMask.Value |= parameter;
                            UpdateInterrupts();
                            break;
                        case CommandOpcode.OpDmaStart:
                            // IssueDmaTransfer has already called ParseError on each failure, so
                            // the loop only stops.
                            if(!IssueDmaTransfer()) { return; }
                            break;
                        case CommandOpcode.OpPool:
                            // The operation methods log the detailed cause. This adds the sticky
                            // parse error and stops the queue.
                            if(!ExecutePool(parameter)) { ParseError("POOL operation failed"); return; }
                            break;
                        case CommandOpcode.OpElementwise:
                            if(!ExecuteElementwise(parameter)) { ParseError("Elementwise operation failed"); return; }
                            break;
                        case CommandOpcode.OpConv:
                            if(!ExecuteConv(false)) { ParseError("CONV operation failed"); return; }
                            break;
                        case CommandOpcode.OpDepthwise:
                            if(!ExecuteConv(true)) { ParseError("DEPTHWISE operation failed"); return; }
                            break;
                        default:
                            ParseError($"Unknown CMD0 opcode +0x{opcode:X}");
                            return;
                    }
                }
                else
                {
                    // The payload is the word after the command word; the truncation check above
                    // guarantees it lies inside the stream.
                    var payload = BitConverter.ToUInt32(commandStream.AsSpan((int)queueReadOffset.Value + 4, sizeof(uint)));
                    this.Log(LogLevel.Noisy, "U55 CMD1 at 0x{0:X}: opcode=0x{1:X}, parameter=0x{2:X}, payload=0x{3:X8}",
                        queueReadOffset.Value, opcode, parameter, payload);
                    if(!SetPayloadRegister((PayloadCommandOpcode)opcode, payload, parameter)) { ParseError($"Unknown CMD1 opcode +0x{opcode:X}"); return; }
                }
            }
            // Reached only when the stream bytes run out without an OP_STOP.
            ParseError("Command stream has no NPU_OP_STOP");
        }

        /// <summary>
        /// Stops execution and sets the sticky cmd_parse_error flag, which makes
        /// ExecuteCommandStream ignore new submissions until a reset. It does not raise the IRQ.
        /// </summary>
        private void ParseError(string reason)
        {
            isRunning.Value = false;
            commandParseError.Value = true;
            this.Log(LogLevel.Error, "U55 command parse error at +0x{0:X}: {1}", queueReadOffset.Value, reason);
        }

        #region Operators
        /// <summary>
        /// Interpolates SigmoidTable with 8 fraction bits at |value|. A negative input mirrors the
        /// result around 0x800000 before the final rounding shift by 8. For example, value 300
        /// gives index 1 and fraction 44, so output = (T[1] &lt;&lt; 8) + 44 * (T[2] - T[1]).
        /// </summary>
        private static long EvaluateTanh(long value)
        {
            var output = InterpolateLookupTable(value, 8, 0xffff00);
            return value < 0 ? ((-output + 0x800000 + 127) >> 8) : ((output - 0x800000 + 128) >> 8);
        }

        /// <summary>
        /// Uses the same table with 9 fraction bits. A negative input subtracts the interpolated
        /// result from 0x2000000, then the result is rounded and shifted right by 10.
        /// </summary>
        private static long EvaluateSigmoid(long value)
        {
            var output = InterpolateLookupTable(value, 9, 0x1fffc00);
            return value < 0 ? ((0x2000000 - output + 511) >> 10) : ((output + 512) >> 10);
        }

        /// <summary>
        /// Splits |value| into a table index (the bits above fractionBits) and a fraction, and
        /// linearly interpolates between adjacent entries, scaled by 2^fractionBits. Requiring
        /// index &lt; Length - 1 keeps index + 1 inside the table. Larger inputs return the fixed
        /// limit: with 256 entries and 8 fraction bits, that happens once |value| &gt;= 255
        /// &lt;&lt; 8 = 65280.
        /// </summary>
        private static long InterpolateLookupTable(long value, int fractionBits, long limit)
        {
            var absoluteValue = Math.Abs(value);
            var index = absoluteValue >> fractionBits;
            return index < SigmoidTable.Length - 1
                ? ((SigmoidTable[index] << fractionBits) + ((absoluteValue & ((1 << fractionBits) - 1)) * (SigmoidTable[index + 1] - SigmoidTable[index])))
                : limit;
        }

        /// <summary>
        /// Bits 14..15 of a precision register select rounding: 0 double symmetric, 1 truncate
        /// toward zero, 2 natural. Value 3 gives null, which callers treat as reserved. For
        /// example, 0x4001 gives truncate.
        /// </summary>
        private static ARM_EthosCommon.RoundingMode? DecodeRoundingMode(ushort precision)
        {
            var mode = (precision >> 14) & 0x3;
            return mode == 0 ? ARM_EthosCommon.RoundingMode.DoubleSymmetric
                : mode == 1 ? ARM_EthosCommon.RoundingMode.TruncateToZero
                : mode == 2 ? ARM_EthosCommon.RoundingMode.Natural
                : (ARM_EthosCommon.RoundingMode?)null;
        }

        /// <summary>
        /// Wraps a sum into an accumulatorBits-wide two's-complement value. For example, with 32
        /// bits, 0x7FFFFFFF + 1 becomes -2147483648.
        /// </summary>
        private static long Accumulate(long accumulator, long value, int accumulatorBits)
        {
            return (long)BitHelper.SignExtend(BitHelper.SignTruncate(accumulator + value, accumulatorBits), accumulatorBits);
        }

        /// <summary>
        /// Returns the inclusive range of an integer of byteLength bytes. For example, (1, signed)
        /// gives -128..127, (1, unsigned) gives 0..255 and (2, signed) gives -32768..32767.
        /// </summary>
        private static (long Minimum, long Maximum) GetActivationRange(int byteLength, bool signed)
        {
            return (signed ? -(1L << ((8 * byteLength) - 1)) : 0,
                (1L << ((8 * byteLength) - (signed ? 1 : 0))) - 1);
        }

        /// <summary>
        /// Turns an accumulator into an output value. None passes it through. AveragePool divides
        /// by the in-bounds tap count. Otherwise bit 8 of OFM precision chooses the scaling: when
        /// clear, the per-channel bias is added and that channel's scale and shift are used; when
        /// set, the global OFM_SCALE and its shift are used. ShiftOnly keeps the bias and shift but
        /// skips the multiply. The rounding mode of OFM precision is applied, and a 64-bit overflow
        /// of the product fails the call.
        /// </summary>
        private bool TryRescale(long accumulator, RescaleMode mode, out long result, int validCount = 0, int channel = -1, bool saturateToInt32 = false)
        {
            result = 0;
            if(mode == RescaleMode.None)
            {
                result = accumulator;
                return true;
            }

            long scale;
            int shift;
            if(mode == RescaleMode.AveragePool)
            {
                if(validCount < 1 || validCount > 64)
                {
                    this.Log(LogLevel.Error, "Invalid average pool count: {0}", validCount);
                    return false;
                }
                // roundingBits is the bit length of validCount - 1. For validCount 9: 8 has 28
                // leading zeros, so roundingBits is 4, scale = (0x80000001 << 4) / 9 = 3817748709
                // and shift is 35, giving about accumulator / 9. For validCount 1, roundingBits is
                // 0, scale is 0x80000001 and shift is 31, which is close to identity.
                var roundingBits = 32 - BitOperations.LeadingZeroCount((uint)(validCount - 1));
                scale = (0x80000001L << roundingBits) / validCount;
                shift = 31 + roundingBits;
            }
            else if((commandRegisters.OfmPrecision & 0x100) == 0)
            {
                // Per-channel scaling indexes the streams by output channel. Elementwise calls
                // pass -1 and fail here unless global scaling is selected.
                if(channel == -1)
                {
                    this.Log(LogLevel.Error, "Invalid channel: {0}", channel);
                    return false;
                }
                if(scaleStream == null)
                {
                    this.Log(LogLevel.Error, "Scale/shift stream not initialized");
                    return false;
                }
                if(!TryGetAccumulatorBits(out var accumulatorBits))
                {
                    return false;
                }
                // The 40-bit bias is added with wrap-around at the current accumulator width
                // before the multiply.
                accumulator = Accumulate(accumulator, biasStream[channel], accumulatorBits);
                scale = scaleStream[channel];
                shift = shiftStream[channel];
            }
            else
            {
                scale = commandRegisters.OfmScale;
                shift = commandRegisters.OfmScaleShift;
            }

            var roundingMode = DecodeRoundingMode(commandRegisters.OfmPrecision);
            if(!roundingMode.HasValue)
            {
                Logger.ErrorLog(this, "Reserved OFM rounding mode");
                return false;
            }
            try
            {
                // checked() turns a signed 64-bit overflow of accumulator * scale into the
                // OverflowException caught below.
                var value = mode == RescaleMode.ShiftOnly ? accumulator : checked(accumulator * scale);
                result = ARM_EthosCommon.RoundedShiftRight(value, shift, roundingMode.Value, 0);
                if(saturateToInt32)
                {
                    // Only elementwise operations saturate to the int32 range at this point; other
                    // callers leave the clamping to the activation stage.
                    result = Math.Clamp(result, int.MinValue, int.MaxValue);
                }
                return true;
            }
            catch(OverflowException)
            {
                Logger.ErrorLog(this, "Scaling product exceeds the signed 64-bit range");
                return false;
            }
        }

        /// <summary>
        /// Rescales one accumulator, applies the fused activation and stores the result into the
        /// OFM tile buffer. Memory is updated only later, by WriteFeatureMap.
        /// </summary>
        private bool WriteAccumulator(FeatureMapTiles output, int row, int column, int channel, long accumulator,
            RescaleMode rescaleMode, FusedActivation activation, int validCount = 0)
        {
            if(!TryRescale(accumulator, rescaleMode, out var value, validCount, channel))
            {
                return false;
            }
            value = ActivationStage(value, activation);
            WriteFeatureMapValue(output, row, column, channel, value);
            return true;
        }

        private ushort GetPrecision(ARM_EthosCommon.FeatureMap map) => map switch
        {
            ARM_EthosCommon.FeatureMap.Ifm => commandRegisters.IfmPrecision,
            ARM_EthosCommon.FeatureMap.Ifm2 => commandRegisters.Ifm2Precision,
            ARM_EthosCommon.FeatureMap.Ofm => commandRegisters.OfmPrecision,
            _ => throw new UnreachableException()
        };

        /// <summary>
        /// Bit 0 of a precision register marks the elements as signed.
        /// </summary>
        private bool IsSigned(ARM_EthosCommon.FeatureMap map) => (GetPrecision(map) & 1) != 0;

        /// <summary>
        /// Element size comes from the shared precision decoder. A length of 0 means an encoding it
        /// does not accept, and that throws instead of returning.
        /// </summary>
        private int GetElementByteLength(ARM_EthosCommon.FeatureMap map)
        {
            var length = ARM_EthosCommon.DecodeActivationType(GetPrecision(map), map == ARM_EthosCommon.FeatureMap.Ofm, false).ByteLength;
            return length switch
            {
                0 => throw new InvalidOperationException($"Invalid {map} precision: 0x{GetPrecision(map):X}"),
                _ => length
            };
        }

        /// <summary>
        /// Bit 6 selects the NHCWB16 layout, where channels are stored in 16-wide bricks. When the
        /// bit is clear, the layout is NHWC.
        /// </summary>
        private bool IsNHCWB16Layout(ARM_EthosCommon.FeatureMap map) => (GetPrecision(map) & (1 << 6)) != 0;

        /// <summary>
        /// Bit 7 of a precision register is treated as a reserved layout value.
        /// </summary>
        private bool HasValidLayout(ARM_EthosCommon.FeatureMap map) => (GetPrecision(map) & 128) == 0;

        private (long X, long Y, long Z) GetTensorStrides(ARM_EthosCommon.FeatureMap map) => map switch
        {
            ARM_EthosCommon.FeatureMap.Ifm => (commandRegisters.IfmStrideX, commandRegisters.IfmStrideY, commandRegisters.IfmStrideC),
            ARM_EthosCommon.FeatureMap.Ifm2 => (commandRegisters.Ifm2StrideX, commandRegisters.Ifm2StrideY, commandRegisters.Ifm2StrideC),
            ARM_EthosCommon.FeatureMap.Ofm => (commandRegisters.OfmStrideX, commandRegisters.OfmStrideY, commandRegisters.OfmStrideC),
            _ => throw new UnreachableException()
        };

        /// <summary>
        /// Picks the region and one of four tile base offsets of a feature map. Any tile number
        /// above 2 uses base 3.
        /// </summary>
        private bool TryGetBaseAddress(ARM_EthosCommon.FeatureMap map, int tile, out ulong address)
        {
            var (region, tileBase) = map switch
            {
                ARM_EthosCommon.FeatureMap.Ifm => (commandRegisters.IfmRegion, tile switch { 0 => commandRegisters.IfmBase0, 1 => commandRegisters.IfmBase1, 2 => commandRegisters.IfmBase2, _ => commandRegisters.IfmBase3 }),
                ARM_EthosCommon.FeatureMap.Ifm2 => (commandRegisters.Ifm2Region, tile switch { 0 => commandRegisters.Ifm2Base0, 1 => commandRegisters.Ifm2Base1, 2 => commandRegisters.Ifm2Base2, _ => commandRegisters.Ifm2Base3 }),
                ARM_EthosCommon.FeatureMap.Ofm => (commandRegisters.OfmRegion, tile switch { 0 => commandRegisters.OfmBase0, 1 => commandRegisters.OfmBase1, 2 => commandRegisters.OfmBase2, _ => commandRegisters.OfmBase3 }),
                _ => throw new UnreachableException()
            };
            return TryGetBufferAddress(region, tileBase, out address, $"{map} tile {tile}");
        }

        /// <summary>
        /// Only regions 0..7 exist. Each region base is built from BASEP[2r] (low half) and
        /// BASEP[2r + 1] (high half); for example, region 3 uses BASEP6 and BASEP7. The checks keep
        /// both base + offset and the last byte, base + offset + length - 1, from wrapping past
        /// 2^64. A length of 0 skips the last-byte check.
        /// </summary>
        private bool TryGetBufferAddress(int region, ulong offset, out ulong address, string description, ulong length = 1)
        {
            address = 0;
            if(region >= 8)
            {
                ParseError($"Invalid {description} region: {region}");
                return false;
            }

            var regionBase = (basePointers[2 * region + 1].Value << 32) | basePointers[2 * region].Value;
            if(regionBase > ulong.MaxValue - offset || (length != 0 && length - 1 > ulong.MaxValue - (regionBase + offset)))
            {
                ParseError(description + " address overflow");
                return false;
            }
            address = regionBase + offset;
            return true;
        }

        /// <summary>
        /// Byte offset of an element relative to its tile base. NHWC uses channel * size + row * Y
        /// + column * X. NHCWB16 uses (channel / 16) * C + row * Y + column * 16 * size + (channel
        /// % 16) * size. For example, with int8, C = 0x400 and Y = 0x80, element (2, 3, 20) is at
        /// 0x400 + 0x100 + 48 + 4 = 1332. checked() turns overflow into an exception that the tile
        /// reader catches.
        /// </summary>
        private long GetTensorAddress(ARM_EthosCommon.FeatureMap map, long row, long column, long channel)
        {
            var size = GetElementByteLength(map);
            var (xStride, yStride, zStride) = GetTensorStrides(map);
            return IsNHCWB16Layout(map)
                ? checked(channel / 16 * zStride + row * yStride + column * 16 * size + (channel % 16 * size))
                : checked(channel * size + row * yStride + column * xStride);
        }

        /// <summary>
        /// Finds the smallest and largest byte offsets a tile can touch, because strides may be
        /// negative. The per-axis extremes are added, and the element size is added to the end so
        /// the last element is fully included. For example, NHWC int8 4x3x8 with X = 8 and Y = 32
        /// gives (0, 96); with Y = -32 it gives (-64, 96).
        /// </summary>
        private (long Offset, long Size) GetFeatureMapBufferRange(ARM_EthosCommon.FeatureMap map, long width, long height, long depth)
        {
            var lastRowOffset = GetTensorAddress(map, height - 1, 0, 0);
            var lastColumnOffset = GetTensorAddress(map, 0, width - 1, 0);
            // NHCWB16 stores the last, possibly partial, depth slice after the preceding full slices.
            var storedDepth = IsNHCWB16Layout(map) ? (depth + 15) / 16 * 16 : depth;
            var lastChannelOffset = GetTensorAddress(map, 0, 0, storedDepth - 1);
            var channelOffsetMinimum = Math.Min(0, lastChannelOffset);
            var channelOffsetMaximum = Math.Max(0, lastChannelOffset);
            if(IsNHCWB16Layout(map) && storedDepth > 16)
            {
                // Within each 16-byte-wide slice, Z wraps before exceeding its stride. If Y is non-negative, the minimum Z offset occurs for
                // a multiple of the tile height minus one. Thus the bounding interval of adjacent offsets includes the first, second-last and
                // last channels, but not necessarily one of the intermediate channels.
                var secondLastChannel = storedDepth - 16;
                foreach(var channel in new[] { 15L, secondLastChannel, secondLastChannel + 15 })
                {
                    lastChannelOffset = GetTensorAddress(map, 0, 0, channel);
                    channelOffsetMinimum = Math.Min(channelOffsetMinimum, lastChannelOffset);
                    channelOffsetMaximum = Math.Max(channelOffsetMaximum, lastChannelOffset);
                }
            }
            // The offset is zero or negative. It says how many bytes before the tile base the read
            // must start.
            var offset = checked(Math.Min(0, lastRowOffset) + Math.Min(0, lastColumnOffset) + channelOffsetMinimum);
            var end = checked(Math.Max(0, lastRowOffset) + Math.Max(0, lastColumnOffset) + channelOffsetMaximum + GetElementByteLength(map));
            return (offset, checked(end - offset));
        }

        /// <summary>
        /// Validates stride alignment (16 bytes for NHCWB16, the element size for NHWC; the C
        /// stride is checked in NHCWB16 and the X stride in NHWC). It then splits the requested
        /// width and height into up to four tiles around Width0, Height0 and Height1, and reads the
        /// full byte range of each non-empty tile from the bus into its own buffer.
        /// </summary>
        private bool TryReadFeatureMap(ARM_EthosCommon.FeatureMap map, long width, long height, long depth, out FeatureMapTiles tiles)
        {
            tiles = null;

            var (xStride, yStride, zStride) = GetTensorStrides(map);
            var strideAlignment = IsNHCWB16Layout(map) ? 16 : GetElementByteLength(map);
            if(yStride % strideAlignment != 0 || (IsNHCWB16Layout(map) ? zStride : xStride) % strideAlignment != 0)
            {
                this.Log(LogLevel.Error, "{0} strides are not {1}-byte aligned", map, strideAlignment);
                return false;
            }
            var result = new FeatureMapTiles
            {
                Map = map,
                Width = width,
                Height = height,
                Depth = depth,
                Width0 = GetTensorDimensions(map).Width,
                Height0 = GetTensorDimensions(map).Height,
                Height1 = GetTileHeight1(map),
            };
            // NHWC accepts only tile 0, so the requested extent must fit inside Width0 x Height0.
            if(!IsNHCWB16Layout(map) && (width > result.Width0 || height > result.Height0))
            {
                Logger.ErrorLog(this, "{0}: NHWC supports only tile 0 (U55 TRM 3.1.1)", map);
                return false;
            }
            // Example: width 10 with Width0 6 gives widths 6, 4, 6, 4. Height 8 with Height0 5 and
            // Height1 3 gives heights 5, 3, 3, 5. Tile 0 is 6x5, tile 1 is 4x3, tile 2 is 6x3 and
            // tile 3 is 4x5, matching GetTileCoordinates.
            var width0 = Math.Min(result.Width0, width);
            var width1 = Math.Max(0, width - result.Width0);
            var tileWidths = new[] { width0, width1, width0, width1 };
            var tileHeights = new[]
            {
                Math.Min(result.Height0, height),
                Math.Min(result.Height1, height),
                Math.Max(0, height - result.Height0),
                Math.Max(0, height - result.Height1),
            };

            for(var tile = 0; tile < 4; tile++)
            {
                if(tileWidths[tile] != 0 && tileHeights[tile] != 0)
                {
                    (long Offset, long Size) bufferRange;
                    try
                    {
                        bufferRange = GetFeatureMapBufferRange(map, tileWidths[tile], tileHeights[tile], depth);
                    }
                    catch(OverflowException)
                    {
                        Logger.ErrorLog(this, "{0} tile {1} size overflow", map, tile);
                        return false;
                    }
                    // Each tile buffer is capped at 0x1000000 bytes before any memory is read.
                    if(bufferRange.Size > MaximumFeatureMapBytes)
                    {
                        this.Log(LogLevel.Error, "{0} tile {1} is too large: {2} bytes", map, tile, bufferRange.Size);
                        return false;
                    }
                    if(!TryGetBaseAddress(map, tile, out var address))
                    {
                        return false;
                    }
                    // The alignment check uses the tile base before it is moved back by a negative
                    // offset.
                    if(address % (ulong)strideAlignment != 0)
                    {
                        Logger.ErrorLog(this, "{0} tile {1} is not {2}-byte aligned", map, tile, strideAlignment);
                        return false;
                    }
                    // The read starts -Offset bytes before the tile base, so a base below that
                    // amount is rejected instead of wrapping under address 0.
                    if(address < (ulong)-bufferRange.Offset)
                    {
                        Logger.ErrorLog(this, "{0} tile {1} address range underflow", map, tile);
                        return false;
                    }
                    address -= (ulong)-bufferRange.Offset;
                    if((ulong)(bufferRange.Size - 1) > ulong.MaxValue - address)
                    {
                        Logger.ErrorLog(this, "{0} tile {1} address range overflow", map, tile);
                        return false;
                    }
                    // Addresses keeps the start of the bytes read and BufferOffsets keeps the
                    // negative offset. GetFeatureMapByteOffset subtracts the offset, so with
                    // offset -64, tensor offset 0 maps to buffer index 64 and address Addresses +
                    // 64.
                    result.Addresses[tile] = address;
                    result.BufferOffsets[tile] = bufferRange.Offset;
                    result.Buffers[tile] = sysbus.ReadBytes(address, (int)bufferRange.Size);
                }
            }
            tiles = result;
            return true;
        }

        /// <summary>
        /// Decodes every element once, with the zero point removed, into a dense array indexed by
        /// ((row * Width) + column) * Depth + channel. It does this only when the estimated number
        /// of reads exceeds the element count and the count is at most 2^21; otherwise it returns
        /// null and callers read the tile buffers each time. For example, an 8x8x16 input (1024
        /// elements) under a 3x3 pool with 8x8x16 outputs has 9216 estimated reads, so it is
        /// decoded.
        /// </summary>
        private long[] DecodeInputForReuseIfBeneficial(FeatureMapTiles input, double estimatedReads)
        {
            var elementCount = checked(input.Width * input.Height * input.Depth);
            if(elementCount <= 0 || elementCount > 1 << 21 || estimatedReads <= elementCount)
            {
                return null;
            }
            var decoded = new long[elementCount];
            var elementByteLength = GetElementByteLength(input.Map);
            var signed = IsSigned(input.Map);
            var zeroPoint = GetZeroPoint(input.Map);
            for(var row = 0; row < input.Height; row++)
            {
                for(var column = 0; column < input.Width; column++)
                {
                    var pixel = ((row * input.Width) + column) * input.Depth;
                    // Channels are taken in groups of 16 starting at multiples of 16, so each
                    // group stays inside one NHCWB16 brick and can share one offset lookup. In
                    // both layouts consecutive channels are one element apart.
                    for(var channel = 0L; channel < input.Depth; channel += 16)
                    {
                        var count = (int)Math.Min(16, input.Depth - channel);
                        var sourceOffset = GetFeatureMapByteOffset(input, row, column, channel, out var tileNumber);
                        var source = input.Buffers[tileNumber];
                        for(var index = 0; index < count; index++)
                        {
                            decoded[pixel + channel + index] = ARM_EthosCommon.ReadValue(source, (int)(sourceOffset + (index * elementByteLength)), elementByteLength, signed) - zeroPoint;
                        }
                    }
                }
            }
            return decoded;
        }

        /// <summary>
        /// Returns an element with its zero point subtracted, so all arithmetic works on
        /// zero-centred values.
        /// </summary>
        private long GetFeatureMapValue(FeatureMapTiles tiles, long row, long column, long channel)
        {
            var offset = GetFeatureMapByteOffset(tiles, row, column, channel, out var tileNumber);
            return ARM_EthosCommon.ReadValue(tiles.Buffers[tileNumber], (int)offset, GetElementByteLength(tiles.Map), IsSigned(tiles.Map))
                - GetZeroPoint(tiles.Map);
        }

        /// <summary>
        /// InsertZeros returns 0 (already zero-centred) at any odd row or column. Every other
        /// upscale mode halves the coordinates. For example, (3, 4) gives 0 with InsertZeros and
        /// source (1, 2) with the nearest-neighbour mode.
        /// </summary>
        private long GetUpscaledFeatureMapValue(FeatureMapTiles tiles, long row, long column, long channel, ARM_EthosCommon.IfmUpscaleMode upscale)
        {
            if(upscale == ARM_EthosCommon.IfmUpscaleMode.InsertZeros && ((row | column) & 1) != 0)
            {
                return 0;
            }

            if(upscale != ARM_EthosCommon.IfmUpscaleMode.None)
            {
                row >>= 1;
                column >>= 1;
            }
            return GetFeatureMapValue(tiles, row, column, channel);
        }

        /// <summary>
        /// Stores into the tile buffer only; memory changes when WriteFeatureMap runs.
        /// </summary>
        private void WriteFeatureMapValue(FeatureMapTiles tiles, long row, long column, long channel, long value)
        {
            var offset = GetFeatureMapByteOffset(tiles, row, column, channel, out var tileNumber);
            ARM_EthosCommon.WriteValue(tiles.Buffers[tileNumber], offset, value, GetElementByteLength(tiles.Map));
        }

        /// <summary>
        /// Maps full-tensor coordinates to a tile and a byte index inside that tile's buffer. It
        /// throws if the tile was not read, which happens when the coordinates lie outside the
        /// extent passed to TryReadFeatureMap.
        /// </summary>
        private long GetFeatureMapByteOffset(FeatureMapTiles tiles, long row, long column, long channel, out int tileNumber)
        {
            var (tile, tileRow, tileColumn) = tiles.GetTileCoordinates(row, column);
            tileNumber = tile;
            if(tiles.Buffers[tile] == null)
            {
                throw new InvalidOperationException($"Access to unused {tiles.Map} tile {tile}");
            }
            return GetTensorAddress(tiles.Map, tileRow, tileColumn, channel) - tiles.BufferOffsets[tile];
        }

        /// <summary>
        /// Writes the OFM using the address range of each populated tile, with one burst per complete NHCWB16 slice.
        /// </summary>
        private bool WriteFeatureMap(FeatureMapTiles tiles)
        {
            var elementSize = GetElementByteLength(tiles.Map);
            // When the OFM is one dense tile, a single bus write replaces the per-pixel writes.
            if(TryWriteContiguousFeatureMap(tiles, elementSize))
            {
                return true;
            }

            // In the fallback, each pixel is written one whole NHCWB16 brick at a time, or all
            // channels at once in NHWC. The last brick is written in full even when depth is not a
            // multiple of 16; GetFeatureMapBufferRange rounds depth up to 16, so those bytes are
            // inside the buffer and hold what was read from memory.
            var channelStep = IsNHCWB16Layout(tiles.Map) ? 16 : tiles.Depth;
            for(var row = 0; row < tiles.Height; row++)
            {
                for(var column = 0; column < tiles.Width; column++)
                {
                    for(long channel = 0; channel < tiles.Depth;)
                    {
                        var offset = GetFeatureMapByteOffset(tiles, row, column, channel, out var tile);
                        var count = channelStep * elementSize;
                        // Addresses[tile] is the start of the buffer, so buffer index + start is
                        // the memory address of the same byte.
                        sysbus.WriteBytes(tiles.Buffers[tile], (ulong)((long)tiles.Addresses[tile] + offset), (int)offset, count);
                        channel += channelStep;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the single-write path only when tile 0 alone is used, it starts at its base, and
        /// the strides describe a packed layout with no gaps. For example, NHWC 4x2x8 int8 needs X
        /// = 8, Y = 32 and a 64-byte buffer. NHCWB16 needs depth to be a multiple of 16 and C =
        /// width * 16 * size when there is more than one brick.
        /// </summary>
        private bool TryWriteContiguousFeatureMap(FeatureMapTiles tiles, int elementBytes)
        {
            if(tiles.Buffers[0] == null || tiles.Buffers[1] != null || tiles.Buffers[2] != null || tiles.Buffers[3] != null
                || tiles.BufferOffsets[0] != 0)
            {
                return false;
            }

            var pixelBytes = tiles.Depth * elementBytes;
            var rowBytes = tiles.Width * pixelBytes;
            if(tiles.Buffers[0] is not byte[] buffer || buffer.Length != tiles.Height * rowBytes)
            {
                return false;
            }
            var (xStride, yStride, zStride) = GetTensorStrides(tiles.Map);
            if(IsNHCWB16Layout(tiles.Map))
            {
                if(tiles.Depth % 16 != 0 || (tiles.Depth > 16 && zStride != tiles.Width * 16 * elementBytes))
                {
                    return false;
                }
            }
            else if(tiles.Width > 1 && xStride != pixelBytes)
            {
                return false;
            }
            if(tiles.Height > 1 && yStride != rowBytes)
            {
                return false;
            }

            Logger.DebugLog(this, "Writing contiguous {0} feature map: {1} bytes", tiles.Map, buffer.Length);
            sysbus.WriteBytes(buffer, tiles.Addresses[0]);
            return true;
        }

        /// <summary>
        /// Adds 1 to the stored Height1M1 of the chosen map.
        /// </summary>
        private long GetTileHeight1(ARM_EthosCommon.FeatureMap map) => 1 + (map switch
        {
            ARM_EthosCommon.FeatureMap.Ifm => commandRegisters.IfmHeight1M1,
            ARM_EthosCommon.FeatureMap.Ifm2 => commandRegisters.Ifm2Height1M1,
            ARM_EthosCommon.FeatureMap.Ofm => commandRegisters.OfmHeight1M1,
            _ => throw new UnreachableException()
        });

        /// <summary>
        /// Reads the 16-bit zero point and sign-extends it when the element type is signed, either
        /// from the override or from precision bit 0. For example, 0xFF80 gives -128 when signed
        /// and 65408 when unsigned.
        /// </summary>
        private long GetZeroPoint(ARM_EthosCommon.FeatureMap map, bool? signed = default)
        {
            var zeroPoint = map switch
            {
                ARM_EthosCommon.FeatureMap.Ifm => commandRegisters.IfmZeroPoint,
                ARM_EthosCommon.FeatureMap.Ifm2 => commandRegisters.Ifm2ZeroPoint,
                ARM_EthosCommon.FeatureMap.Ofm => commandRegisters.OfmZeroPoint,
                _ => throw new UnreachableException()
            };
            return (signed ?? IsSigned(map)) ? (short)zeroPoint : zeroPoint;
        }

        /// <summary>
        /// Throws when the rounding mode is reserved, unlike DecodeRoundingMode, which returns
        /// null.
        /// </summary>
        private ARM_EthosCommon.RoundingMode GetRoundingMode(ARM_EthosCommon.FeatureMap map) => DecodeRoundingMode(GetPrecision(map))
                ?? throw new InvalidOperationException("Reserved rounding mode");

        /// <summary>
        /// Register values 0..2 cast directly to IfmUpscaleMode; larger values are rejected.
        /// </summary>
        private bool TryGetIfmUpscale(out ARM_EthosCommon.IfmUpscaleMode upscale)
        {
            var value = commandRegisters.IfmUpscale;
            if(value > 2)
            {
                Logger.ErrorLog(this, "Unsupported IFM upscale mode: {0}", value);
                upscale = ARM_EthosCommon.IfmUpscaleMode.None;
                return false;
            }
            upscale = (ARM_EthosCommon.IfmUpscaleMode)value;
            return true;
        }

        /// <summary>
        /// Shared-buffer boundaries are in KB and must be even, so they fall on 2 KB granules. The
        /// layout must satisfy 2 &lt; IFM_IB_END &lt;= AB_START &lt;= size - 2. IFM2, when used,
        /// must start above 2 and below IFM_IB_END. Elementwise requires AB_START to equal size -
        /// 2. For example, with 48 KB, IFM_IB_END = 20 and AB_START = 46 pass for elementwise.
        /// Parallel mode must be 0 and BLOCKDEP at most 3.
        /// </summary>
        private bool ValidateOperationRegisters(bool elementwise, bool useIfm2 = false)
        {
            var sharedBufferEnd = commandRegisters.IfmIbEnd;
            var sharedBufferSecondInput = commandRegisters.Ifm2IbStart;
            var sharedBufferAccumulator = commandRegisters.AbStart;
            var accumulatorEnd = sharedBuffer.Length / 1024 - 2;
            if(((sharedBufferEnd | (useIfm2 ? sharedBufferSecondInput : 0) | sharedBufferAccumulator) & 1) != 0)
            {
                Logger.ErrorLog(this, "Shared buffer boundaries must be multiples of 2KB: IFM_IB_END={0}, IFM2_IB_START={1}, AB_START={2}",
                    sharedBufferEnd, sharedBufferSecondInput, sharedBufferAccumulator);
                return false;
            }
            if(sharedBufferEnd <= 2 || sharedBufferEnd > sharedBufferAccumulator || sharedBufferAccumulator > accumulatorEnd
                || (elementwise && sharedBufferAccumulator != accumulatorEnd)
                || (useIfm2 && (sharedBufferSecondInput <= 2 || sharedBufferSecondInput >= sharedBufferEnd)))
            {
                Logger.ErrorLog(this, "Invalid shared buffer layout: IFM2_IB_START={0}, IFM_IB_END={1}, AB_START={2}, SB_SIZE={3}KB",
                    sharedBufferSecondInput, sharedBufferEnd, sharedBufferAccumulator, sharedBuffer.Length / 1024);
                return false;
            }
            if(commandRegisters.ParallelMode != 0)
            {
                Logger.ErrorLog(this, "U55 is a single-core NPU, unsupported parallel mode: {0}", commandRegisters.ParallelMode);
                return false;
            }
            if(commandRegisters.Blockdep > 3)
            {
                Logger.ErrorLog(this, "Invalid block dependency offset: {0}", commandRegisters.Blockdep);
                return false;
            }
            return true;
        }

        /// <summary>
        /// ACC_FORMAT 0 gives a 32-bit accumulator and 1 a 40-bit one. 2 (floating point) and
        /// higher values are rejected.
        /// </summary>
        private bool TryGetAccumulatorBits(out int accumulatorBits)
        {
            accumulatorBits = 32;
            switch(commandRegisters.AccFormat)
            {
                case 0:
                    return true;
                case 1:
                    accumulatorBits = 40;
                    return true;
                case 2:
                    Logger.ErrorLog(this, "Floating point accumulator format is not supported");
                    return false;
                default:
                    Logger.ErrorLog(this, "Reserved accumulator format: {0}", commandRegisters.AccFormat);
                    return false;
            }
        }

        /// <summary>
        /// Unsigned types are allowed only at 8 bits, and IFM2 must match the IFM in sign and size.
        /// Layouts and the OFM rounding mode must not be reserved. The per-mode type rules follow.
        /// </summary>
        private bool ValidateElementwisePrecisions(ElementwiseMode mode, bool isUnary)
        {
            var (ifmSigned, ifmBytes) = ARM_EthosCommon.DecodeActivationType(commandRegisters.IfmPrecision, false);
            var (ofmSigned, ofmBytes) = ARM_EthosCommon.DecodeActivationType(commandRegisters.OfmPrecision, true);
            if(ifmBytes == 0 || ofmBytes == 0 || (!ifmSigned && ifmBytes != 1) || (!ofmSigned && ofmBytes != 1))
            {
                Logger.ErrorLog(this, "Invalid elementwise precision: IFM=0x{0:X4}, OFM=0x{1:X4}",
                    commandRegisters.IfmPrecision, commandRegisters.OfmPrecision);
                return false;
            }
            if(!isUnary)
            {
                var (ifm2Signed, ifm2Bytes) = ARM_EthosCommon.DecodeActivationType(commandRegisters.Ifm2Precision, false);
                if(ifm2Bytes == 0 || ifm2Signed != ifmSigned || ifm2Bytes != ifmBytes)
                {
                    Logger.ErrorLog(this, "IFM2 precision 0x{0:X4} must match IFM precision 0x{1:X4}",
                        commandRegisters.Ifm2Precision, commandRegisters.IfmPrecision);
                    return false;
                }
            }
            if(!HasValidLayout(ARM_EthosCommon.FeatureMap.Ifm) || !HasValidLayout(ARM_EthosCommon.FeatureMap.Ofm)
                || (!isUnary && !HasValidLayout(ARM_EthosCommon.FeatureMap.Ifm2) || DecodeRoundingMode(commandRegisters.OfmPrecision) == null))
            {
                Logger.ErrorLog(this, "Reserved elementwise layout or rounding mode");
                return false;
            }
            // MIN, MAX, LEAKY_RELU and ABS support only 8-bit or 16-bit matching input/output data-types.
            // CLZ and SHL require 32-bit input and 32-bit output type.
            // SHR requires 32-bit input and 8-bit, unsigned 8-bit or 32-bit output type.
            switch(mode)
            {
                case ElementwiseMode.Min:
                case ElementwiseMode.Max:
                case ElementwiseMode.LeakyRelu:
                case ElementwiseMode.Abs:
                    if(ifmBytes > 2 || ifmSigned != ofmSigned || ifmBytes != ofmBytes)
                    {
                        Logger.ErrorLog(this, "{0} requires matching 8 or 16-bit IFM and OFM types", mode);
                        return false;
                    }
                    break;
                case ElementwiseMode.Clz:
                case ElementwiseMode.Shl:
                    if(!ifmSigned || ifmBytes != 4 || !ofmSigned || ofmBytes != 4)
                    {
                        Logger.ErrorLog(this, "{0} requires an int32 IFM and an int32 OFM", mode);
                        return false;
                    }
                    break;
                case ElementwiseMode.Shr:
                    if(!ifmSigned || ifmBytes != 4 || (ofmBytes != 1 && (ofmBytes != 4 || !ofmSigned)))
                    {
                        Logger.ErrorLog(this, "SHR requires an int32 IFM and an int8, uint8 or int32 OFM");
                        return false;
                    }
                    break;
            }
            // Bit 8 of OFM precision selects global scaling through OFM_SCALE, the only path
            // TryRescale accepts without a channel. Only MIN, MAX, CLZ, SHR and SHL skip rescaling
            // and may leave it clear.
            if((commandRegisters.OfmPrecision & (1 << 8)) == 0
                && mode != ElementwiseMode.Min && mode != ElementwiseMode.Max
                && mode != ElementwiseMode.Clz && mode != ElementwiseMode.Shr && mode != ElementwiseMode.Shl)
            {
                Logger.ErrorLog(this, "Elementwise operations require global output scaling");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A zero point must lie in the range of its element type, and 32-bit types need zero point
        /// 0. For example, int8 with 0x0080 reads as 128 and is rejected.
        /// </summary>
        private bool ValidateZeroPoint(ARM_EthosCommon.FeatureMap map, int byteLength, bool signed)
        {
            var zeroPoint = GetZeroPoint(map, signed);
            var (minimum, maximum) = GetActivationRange(byteLength, signed);
            if(zeroPoint < minimum || zeroPoint > maximum || (byteLength == 4 && zeroPoint != 0))
            {
                Logger.ErrorLog(this, "Invalid {0} zero point: {1}", map, zeroPoint);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The parameter is the ElementwiseMode index (0 MUL through 9 SHL). IFM2_BROADCAST bit
        /// 0x80 selects a scalar operand, 0x40 swaps the operands, and bits 0x1, 0x2 and 0x4 pin
        /// IFM2 height, width and depth to 1. After validation, the IFM, IFM2 and OFM are read,
        /// each element is computed, rescaled with int32 saturation and activated, and the OFM is
        /// written back.
        /// </summary>
        private bool ExecuteElementwise(ushort parameter)
        {
            if(parameter > (ushort)ElementwiseMode.Shl)
            {
                this.Log(LogLevel.Error, "Unsupported elementwise mode: {0}", parameter);
                return false;
            }
            var mode = (ElementwiseMode)parameter;
            var isUnary = mode is ElementwiseMode.Abs or ElementwiseMode.LeakyRelu or ElementwiseMode.Clz;

            var broadcast = commandRegisters.Ifm2Broadcast;
            var scalar = (broadcast & 0x80) != 0;
            var reverse = (broadcast & 0x40) != 0;
            // A second feature map is read only for binary modes without a scalar operand.
            var ifm2 = !(isUnary || scalar);

            if(!TryGetIfmUpscale(out var upscale))
            {
                return false;
            }
            if(upscale != ARM_EthosCommon.IfmUpscaleMode.None)
            {
                Logger.ErrorLog(this, "Elementwise operations do not support IFM upscale");
                return false;
            }
            if(!ValidateOperationRegisters(true, ifm2) || !TryGetAccumulatorBits(out _))
            {
                return false;
            }
            if(!ValidateElementwisePrecisions(mode, isUnary))
            {
                return false;
            }
            // The scalar register holds 16 bits, so a scalar cannot serve a 32-bit IFM2.
            if(!isUnary && scalar && GetElementByteLength(ARM_EthosCommon.FeatureMap.Ifm2) == 4)
            {
                Logger.ErrorLog(this, "IFM2 scalar broadcast is not supported for a 32-bit IFM");
                return false;
            }

            if(!TryPrepareActivation(out var activation))
            {
                return false;
            }

            var ifmBytes = GetElementByteLength(ARM_EthosCommon.FeatureMap.Ifm);
            // The OFM zero point is checked against the activation input type, because
            // ActivationStage adds it before any clipping.
            if(!ValidateZeroPoint(ARM_EthosCommon.FeatureMap.Ifm, ifmBytes, IsSigned(ARM_EthosCommon.FeatureMap.Ifm))
                || (!isUnary && !ValidateZeroPoint(ARM_EthosCommon.FeatureMap.Ifm2, ifmBytes, IsSigned(ARM_EthosCommon.FeatureMap.Ifm2)))
                || !ValidateZeroPoint(ARM_EthosCommon.FeatureMap.Ofm, activation.InputByteLength, activation.InputSigned))
            {
                return false;
            }

            long scalarValue = 0;
            if(!isUnary && scalar)
            {
                // The 16-bit scalar is sign-extended for a signed IFM2, must fit the IFM element
                // range and then has the IFM2 zero point removed, like a read value. For example,
                // 0xFFF6 with zero point 5 gives -10 - 5 = -15.
                scalarValue = IsSigned(ARM_EthosCommon.FeatureMap.Ifm2) ? (short)commandRegisters.Ifm2Scalar : commandRegisters.Ifm2Scalar;
                var (minimum, maximum) = GetActivationRange(ifmBytes, IsSigned(ARM_EthosCommon.FeatureMap.Ifm2));
                if(scalarValue < minimum || scalarValue > maximum)
                {
                    Logger.ErrorLog(this, "Invalid IFM2 scalar: {0}", scalarValue);
                    return false;
                }
                scalarValue -= GetZeroPoint(ARM_EthosCommon.FeatureMap.Ifm2);
            }

            // ADD and SUB with 32-bit operands always bypass input scaling.
            var add32 = ifmBytes == 4 || activation.InputByteLength == 4;
            // For 8- and 16-bit ADD/SUB, IFM precision bits 8..9 pick which operand
            // ScaleAddSubOperands scales; value 3 is rejected. Bit 14 must be clear, which limits
            // the IFM rounding mode to double symmetric or natural.
            if(mode is ElementwiseMode.Add or ElementwiseMode.Sub)
            {
                if(!add32)
                {
                    var invalidScaling = (commandRegisters.IfmPrecision & 0x300) == 0x300;
                    var invalidRounding = (commandRegisters.IfmPrecision & 0x4000) != 0;
                    if(invalidScaling || invalidRounding)
                    {
                        Logger.ErrorLog(this, "Reserved ADD/SUB input scaling or rounding mode");
                        return false;
                    }
                }
            }

            var outputDimensions = GetOfmStripeDimensions();
            var inputDimensions = GetTensorDimensions(ARM_EthosCommon.FeatureMap.Ifm);
            // A size mismatch is logged and execution continues with the OFM stripe size for the
            // IFM, IFM2 and OFM extents.
            if(outputDimensions.Width != inputDimensions.Width
               || outputDimensions.Height != inputDimensions.Height
               || outputDimensions.Depth != inputDimensions.Depth)
            {
                Logger.ErrorLog(this, $"IFM dimensions ({inputDimensions}) don't match OFM dimensions ({outputDimensions})");
            }
            var (width, height, depth) = outputDimensions;
            if(!TryReadFeatureMap(ARM_EthosCommon.FeatureMap.Ifm, width, height, depth, out var input))
            {
                return false;
            }
            FeatureMapTiles input2 = null;
            if(ifm2)
            {
                // Each broadcast bit reads that IFM2 axis as size 1 and later pins the coordinate
                // to 0. For example, bit 0x4 with an 8x8x16 output reads IFM2 as 8x8x1, and every
                // channel uses channel 0.
                var width2 = (broadcast & 0x2) != 0 ? 1 : width;
                var height2 = (broadcast & 0x1) != 0 ? 1 : height;
                var depth2 = (broadcast & 0x4) != 0 ? 1 : depth;
                if(!TryReadFeatureMap(ARM_EthosCommon.FeatureMap.Ifm2, width2, height2, depth2, out input2))
                {
                    return false;
                }
            }
            // The OFM is read before computing, so the unused lanes of the NHCWB16 bricks that
            // WriteFeatureMap writes back keep their memory contents.
            if(!TryReadFeatureMap(ARM_EthosCommon.FeatureMap.Ofm, width, height, depth, out var output))
            {
                return false;
            }

            this.Log(LogLevel.Debug,
                "Elementwise {0}: input={1}x{2}x{3}, output={4}x{5}x{6}, precision={7}/{8}, broadcast=0x{9:X2}, scalar={10}, activation=0x{11:X}",
                mode, width, height, depth, width, height, depth, commandRegisters.IfmPrecision, commandRegisters.OfmPrecision,
                broadcast, scalar, commandRegisters.Activation);
            for(var row = 0; row < height; row++)
            {
                for(var column = 0; column < width; column++)
                {
                    for(var channel = 0; channel < depth; channel++)
                    {
                        var operandA = GetFeatureMapValue(input, row, column, channel);
                        long operandB = 0;
                        if(!isUnary)
                        {
                            if(scalar)
                            {
                                operandB = scalarValue;
                            }
                            else
                            {
                                var row2 = (broadcast & 0x1) != 0 ? 0 : row;
                                var column2 = (broadcast & 0x2) != 0 ? 0 : column;
                                var channel2 = (broadcast & 0x4) != 0 ? 0 : channel;
                                operandB = GetFeatureMapValue(input2, row2, column2, channel2);
                            }
                            // The swap happens after the scalar or IFM2 value is fetched. With a
                            // scalar and the reverse bit, SUB computes scalar - IFM.
                            if(reverse)
                            {
                                (operandA, operandB) = (operandB, operandA);
                            }
                        }

                        // When either the IFM or the activation input is 32-bit, ADD/SUB use plain
                        // sums with shift-only rescaling; otherwise the result goes through
                        // OFM_SCALE.
                        var rescaleMode = add32 ? RescaleMode.ShiftOnly : RescaleMode.Normal;
                        long accumulator;
                        switch(mode)
                        {
                            case ElementwiseMode.Mul: accumulator = operandA * operandB; break;
                            case ElementwiseMode.Add: accumulator = add32 ? operandA + operandB : ScaleAddSubOperands(operandA, operandB, 1); break;
                            case ElementwiseMode.Sub: accumulator = add32 ? operandA - operandB : ScaleAddSubOperands(operandA, operandB, -1); break;
                            // MIN, MAX, CLZ, SHR and SHL bypass rescaling. LEAKY_RELU passes
                            // non-negative values unchanged and multiplies negative ones by
                            // OFM_SCALE with its shift.
                            case ElementwiseMode.Min: accumulator = Math.Min(operandA, operandB); rescaleMode = RescaleMode.None; break;
                            case ElementwiseMode.Max: accumulator = Math.Max(operandA, operandB); rescaleMode = RescaleMode.None; break;
                            case ElementwiseMode.LeakyRelu:
                                accumulator = operandA;
                                if(accumulator >= 0)
                                {
                                    rescaleMode = RescaleMode.None;
                                }
                                break;
                            case ElementwiseMode.Abs: accumulator = Math.Abs(operandA); break;
                            // Counts leading zeros of the low 32 bits. For example, 1 gives 31 and
                            // 0 gives 32.
                            case ElementwiseMode.Clz: accumulator = BitOperations.LeadingZeroCount((uint)operandA); rescaleMode = RescaleMode.None; break;
                            // The shift count is the low 5 bits of operand B. The OFM rounding
                            // mode decides how the bits shifted out round the result.
                            case ElementwiseMode.Shr: accumulator = ARM_EthosCommon.RoundedShiftRight(operandA, (int)(operandB & 31), GetRoundingMode(ARM_EthosCommon.FeatureMap.Ofm), 0); rescaleMode = RescaleMode.None; break;
                            // Shifts in 32-bit int arithmetic, so bits beyond bit 31 are lost. For
                            // example, 0x40000000 << 2 gives 0.
                            case ElementwiseMode.Shl: accumulator = (int)operandA << (int)(operandB & 31); rescaleMode = RescaleMode.None; break;
                            default: throw new UnreachableException();
                        }
                        if(!TryRescale(accumulator, rescaleMode, out var result, 0, -1, true))
                        {
                            return false;
                        }
                        result = ActivationStage(result, activation);
                        WriteFeatureMapValue(output, row, column, channel, result);
                    }
                }
            }
            // Writes the computed OFM tiles back to memory; the result of this write is the result
            // of the operation.
            return WriteFeatureMap(output);
        }

        /// <summary>
        /// Decodes ACTIVATION into the FusedActivation used by every output element. Bits 0..3 give
        /// the function or LUT slot, bit 4 selects a LUT, bits 5..11 must be zero and bits 12..15
        /// give the clip range.
        /// </summary>
        private bool TryPrepareActivation(out FusedActivation activation)
        {
            activation = default;
            var register = commandRegisters.Activation;
            var functionValue = register & 0xf;
            var clipValue = (register >> 12) & 0xf;
            if((register & 0xfe0) != 0)
            {
                Logger.ErrorLog(this, "Invalid activation encoding: 0x{0:X}", register);
                return false;
            }
            var function = ActivationKind.None;
            int lookupTable = 0;
            if((register & 0x10) != 0)
            {
                // Slots 0..7 correspond to eight 256-byte slots in the last 2048 bytes of the
                // shared buffer.
                if(functionValue > 7)
                {
                    Logger.ErrorLog(this, "Invalid lookup table index: {0}", functionValue);
                    return false;
                }
                function = ActivationKind.Lut;
                lookupTable = functionValue;
            }
            else
            {
                // Without a LUT, only 0 (none), 3 (tanh) and 4 (sigmoid) are accepted.
                function = functionValue switch
                {
                    0 => ActivationKind.None,
                    3 => ActivationKind.Tanh,
                    4 => ActivationKind.Sigmoid,
                    _ => ActivationKind.Reserved
                };
                if(function == ActivationKind.Reserved)
                {
                    Logger.ErrorLog(this, "Unsupported activation function: {0}", functionValue);
                    return false;
                }
            }

            var outputByteLength = GetElementByteLength(ARM_EthosCommon.FeatureMap.Ofm);
            var outputSigned = IsSigned(ARM_EthosCommon.FeatureMap.Ofm);

            // tanh and sigmoid use 16-bit fixed-point lookup tables.
            if(function is ActivationKind.Tanh or ActivationKind.Sigmoid)
            {
                if(outputByteLength != 2)
                {
                    Logger.ErrorLog(this, "Tanh/sigmoid activation requires a 16-bit output precision");
                    return false;
                }
            }
            // Activation clipping uses register ACTIVATION_MIN/ACTIVATION_MAX independent of output zero-point.
            // Clipping requires the LUT activation selection, even if the LUT contains an identity-like mapping.
            if(function != ActivationKind.Lut && clipValue != 0)
            {
                Logger.ErrorLog(this, "Activation clip range requires a lookup table");
                return false;
            }
            // Accepted clip codes are 0 (use the OFM type), 2 (uint8), 3 (int8) and 5 (int16).
            switch(clipValue)
            {
                case 0:
                case 2:
                case 3:
                case 5:
                    break;
                default:
                    Logger.ErrorLog(this, "Invalid activation clip range: {0}", clipValue);
                    return false;
            }
            (activation.InputSigned, activation.InputByteLength) = clipValue switch
            {
                0 => (outputSigned, outputByteLength),
                2 => (false, 1),
                3 => (true, 1),
                _ => (true, 2)
            };
            activation.Function = function;
            // The OFM zero point is read with the activation's signedness, which can differ from
            // the OFM precision when a clip range is set.
            activation.OutputZeroPoint = GetZeroPoint(ARM_EthosCommon.FeatureMap.Ofm, activation.InputSigned);
            // The clip bounds are sign-extended from 16 bits for a signed activation type. For
            // example, 0xFF80 gives -128.
            activation.ClipMinimum = activation.InputSigned ? (short)commandRegisters.ActivationMin : commandRegisters.ActivationMin;
            activation.ClipMaximum = activation.InputSigned ? (short)commandRegisters.ActivationMax : commandRegisters.ActivationMax;
            (activation.OutputMinimum, activation.OutputMaximum) = GetActivationRange(outputByteLength, outputSigned);

            // Min must not exceed max whenever the clip will actually be applied: for a LUT, or
            // for a non-LUT activation type below 32 bits.
            if(function == ActivationKind.Lut || activation.InputByteLength < 4)
            {
                if(activation.ClipMinimum > activation.ClipMaximum)
                {
                    Logger.ErrorLog(this, "Invalid activation clip bounds: {0} > {1}", activation.ClipMinimum, activation.ClipMaximum);
                    return false;
                }
            }

            if(function != ActivationKind.Lut)
            {
                return true;
            }
            if(activation.InputByteLength == 4)
            {
                Logger.ErrorLog(this, "Lookup table with a 32-bit output requires an 8 or 16-bit activation clip range");
                return false;
            }
            // An 8-bit index uses 256 entries of the OFM size. A 16-bit index uses 512 four-byte
            // entries, each a 16-bit base and a 16-bit slope, and is interpolated. Table sizes are
            // therefore 256, 512 or 1024 bytes, or 2048.
            var eightBitIndex = activation.InputByteLength == 1;
            if(!eightBitIndex && outputByteLength == 1)
            {
                Logger.ErrorLog(this, "Lookup table with a 16-bit index requires a 16 or 32-bit output");
                return false;
            }
            activation.EntryByteLength = eightBitIndex ? outputByteLength : 4;
            activation.EntryCount = eightBitIndex ? 256 : 512;
            activation.SignedEntries = eightBitIndex ? outputSigned : true;
            activation.PreserveInterpolation = !eightBitIndex && outputByteLength == 4;
            if(!eightBitIndex && !activation.InputSigned)
            {
                Logger.ErrorLog(this, "Lookup table requires a signed 16-bit index");
                return false;
            }
            var tableBytes = activation.EntryCount * activation.EntryByteLength;
            // Slot n starts at size - 2048 + 256 * n. With 24 KB, slot 6 of a 512-byte table ends
            // exactly at 24576 and slot 7 does not fit; a 2048-byte table fits only in slot 0.
            var tableOffset = 1024 * SharedBufferSizeInKilobytes - LutAreaBytes + (LutSlotBytes * lookupTable);
            if(tableOffset + tableBytes > sharedBuffer.Length)
            {
                Logger.ErrorLog(this, "Lookup table {0} exceeds the shared buffer lookup area", lookupTable);
                return false;
            }
            activation.TableOffset = (int)tableOffset;
            (activation.LookupMinimum, activation.LookupMaximum) = GetActivationRange(activation.InputByteLength, activation.InputSigned);
            return true;
        }

        /// <summary>
        /// Dispatches on the function; None returns the value unchanged.
        /// </summary>
        private long ApplyActivation(FusedActivation activation, long value)
        {
            return activation.Function switch
            {
                ActivationKind.Tanh => EvaluateTanh(value),
                ActivationKind.Sigmoid => EvaluateSigmoid(value),
                ActivationKind.Lut => LookupActivationTable(activation, value),
                _ => value
            };
        }

        /// <summary>
        /// Adds the OFM zero point, clips before a LUT lookup so the index stays within the clip
        /// bounds, applies the function, clips afterwards for non-LUT types below 32 bits, and
        /// finally clamps to the OFM type. For example, int8 with zero point -5 and no function
        /// maps 200 to 195, clips it to ACTIVATION_MIN..MAX, then clamps to -128..127.
        /// </summary>
        private long ActivationStage(long value, FusedActivation activation)
        {
            value += activation.OutputZeroPoint;
            if(activation.Function == ActivationKind.Lut)
            {
                value = Math.Clamp(value, activation.ClipMinimum, activation.ClipMaximum);
            }
            value = ApplyActivation(activation, value);
            if(activation.Function != ActivationKind.Lut && activation.InputByteLength < 4)
            {
                value = Math.Clamp(value, activation.ClipMinimum, activation.ClipMaximum);
            }
            return Math.Clamp(value, activation.OutputMinimum, activation.OutputMaximum);
        }

        /// <summary>
        /// A 16-bit index selects entry (index + 32768) &gt;&gt; 7 and interpolates with the low 7
        /// bits: base * 128 + slope * fraction. A 16-bit OFM rounds that by (x + 64) &gt;&gt; 7 and
        /// keeps 16 bits; a 32-bit OFM keeps the product unshifted. For example, index 0 uses entry
        /// 256 with fraction 0 and returns the base.
        /// </summary>
        private long LookupActivationTable(FusedActivation activation, long index)
        {
            index = Math.Clamp(index, activation.LookupMinimum, activation.LookupMaximum);
            if(activation.EntryCount == 512)
            {
                var entryPair = (uint)ARM_EthosCommon.ReadValue(sharedBuffer, activation.TableOffset + (int)(((index + 32768) >> 7) * 4), 4, false);
                var lower = (short)entryPair;
                var upper = (short)(entryPair >> 16);
                var fractionalIndex = index & 127;
                var result = (lower * 128L) + (upper * fractionalIndex);
                return activation.PreserveInterpolation ? result : (short)((result + 64) >> 7);
            }
            // An 8-bit signed index is offset by 128, so -128 reads entry 0 and -1 reads entry
            // 127; an unsigned index is used directly. Each entry spans EntryByteLength bytes.
            var byteOffset = activation.TableOffset + (int)(index - (activation.InputSigned ? -128 : 0)) * activation.EntryByteLength;
            return ARM_EthosCommon.ReadValue(sharedBuffer, byteOffset, activation.EntryByteLength, activation.SignedEntries);
        }

        /// <summary>
        /// Mode 0 multiplies A by OPA_SCALE and B by OPB_SCALE, with no shift. Mode 1 scales A by
        /// OPA, rounds it, shifts it right by OPA's shift and saturates it to int32, while B is
        /// shifted left by 19 (8-bit IFM) or 14 (16-bit IFM). Mode 2 swaps those roles, still using
        /// OPA. For example, in mode 1 with int8, B = 3 becomes 3 &lt;&lt; 19 = 1572864.
        /// </summary>
        private long ScaleAddSubOperands(long operandA, long operandB, int sign)
        {
            var ifmScalingMode = (commandRegisters.IfmPrecision >> 8) & 0x3;
            var roundingMode = GetRoundingMode(ARM_EthosCommon.FeatureMap.Ifm);
            var unscaledOperandShift = GetElementByteLength(ARM_EthosCommon.FeatureMap.Ifm) == 1 ? 19 : 14;

            switch(ifmScalingMode)
            {
                case 0:
                    return checked(operandA * (uint)commandRegisters.OpaScale + sign * operandB * (uint)commandRegisters.OpbScale);
                case 1:
                    operandA = Math.Clamp(ARM_EthosCommon.RoundedShiftRight(checked(operandA * (uint)commandRegisters.OpaScale),
                        commandRegisters.OpaScaleShift, roundingMode, 0), int.MinValue, int.MaxValue);
                    operandB <<= unscaledOperandShift;
                    break;
                case 2:
                    operandA <<= unscaledOperandShift;
                    operandB = Math.Clamp(ARM_EthosCommon.RoundedShiftRight(checked(operandB * (uint)commandRegisters.OpaScale),
                        commandRegisters.OpaScaleShift, roundingMode, 0), int.MinValue, int.MaxValue);
                    break;
                default:
                    throw new InvalidOperationException($"Invalid IFM scale mode: {ifmScalingMode}");
            }

            return checked(operandA + sign * operandB);
        }

        /// <summary>
        /// Tile-0 extents of each map. IFM2 takes its depth from the IFM depth register.
        /// </summary>
        private (int Width, int Height, int Depth) GetTensorDimensions(ARM_EthosCommon.FeatureMap map) => map switch
        {
            ARM_EthosCommon.FeatureMap.Ifm => (commandRegisters.IfmWidth0M1 + 1, commandRegisters.IfmHeight0M1 + 1, commandRegisters.IfmDepthM1 + 1),
            ARM_EthosCommon.FeatureMap.Ifm2 => (commandRegisters.Ifm2Width0M1 + 1, commandRegisters.Ifm2Height0M1 + 1, commandRegisters.IfmDepthM1 + 1),
            ARM_EthosCommon.FeatureMap.Ofm => (commandRegisters.OfmWidth0M1 + 1, commandRegisters.OfmHeight0M1 + 1, commandRegisters.OfmDepthM1 + 1),
            _ => throw new UnreachableException()
        };

        /// <summary>
        /// The full OFM stripe size, which drives the operation loops, unlike the tile-0 sizes
        /// above.
        /// </summary>
        private (int Width, int Height, int Depth) GetOfmStripeDimensions() => (
            commandRegisters.OfmWidthM1 + 1,
            commandRegisters.OfmHeightM1 + 1,
            commandRegisters.OfmDepthM1 + 1);

        /// <summary>
        /// Each stride is split into a low bit (bit 0 for X, bit 1 for Y) and two high bits (6..7
        /// for X, 9..10 for Y), then 1 is added. For example, KERNEL_STRIDE 0x0041 gives X = (1
        /// &lt;&lt; 1 | 1) + 1 = 4 and Y = 1.
        /// </summary>
        private (int X, int Y) GetKernelStrides()
        {
            var xLow = BitHelper.GetValue(commandRegisters.KernelStride, 0, 1);
            var yLow = BitHelper.GetValue(commandRegisters.KernelStride, 1, 1);
            var xHigh = BitHelper.GetValue(commandRegisters.KernelStride, 6, 2);
            var yHigh = BitHelper.GetValue(commandRegisters.KernelStride, 9, 2);
            var strideX = (xHigh << 1 | xLow) + 1;
            var strideY = (yHigh << 1 | yLow) + 1;
            return (strideX, strideY);
        }

        /// <summary>
        /// Parameter 0 selects max, 1 average and 2 channel sum. The method validates, reads the
        /// IFM and OFM, runs each output element over its kernel taps (or over all input channels
        /// for the sum), rescales, activates and writes back.
        /// </summary>
        private bool ExecutePool(ushort parameter)
        {
            var poolMode = parameter switch
            {
                0 => PoolMode.Max,
                1 => PoolMode.Average,
                2 => PoolMode.ReduceSum,
                _ => (PoolMode?)null
            };
            if(!poolMode.HasValue)
            {
                this.Log(LogLevel.Error, "Invalid OP_POOL mode: {0}", parameter);
                return false;
            }
            if(!TryPrepareActivation(out var activation))
            {
                Logger.ErrorLog(this, "Pooling activation {0} is invalid", commandRegisters.Activation);
                return false;
            }
            if(!TryGetIfmUpscale(out var upscale))
            {
                return false;
            }
            if(!ValidateOperationRegisters(false) || !TryGetAccumulatorBits(out var accumulatorBits))
            {
                return false;
            }
            // Bits 3 and 4 double the tap spacing on X and Y, and the tap count is M1 / dilation +
            // 1. For example, KERNEL_WIDTH_M1 = 4 with dilation gives 3 taps at offsets 0, 2 and
            // 4.
            var dilationX = BitHelper.GetBits(commandRegisters.KernelStride)[3] ? 2 : 1;
            var dilationY = BitHelper.GetBits(commandRegisters.KernelStride)[4] ? 2 : 1;
            var kernelWidth = commandRegisters.KernelWidthM1 / dilationX + 1;
            var kernelHeight = commandRegisters.KernelHeightM1 / dilationY + 1;
            var (strideX, strideY) = GetKernelStrides();

            if(poolMode == PoolMode.ReduceSum)
            {
                if(upscale != ARM_EthosCommon.IfmUpscaleMode.None) { Logger.ErrorLog(this, "Channel reduction does not support IFM upscale"); return false; }
            }
            else
            {
                if(upscale == ARM_EthosCommon.IfmUpscaleMode.InsertZeros && poolMode == PoolMode.Max)
                {
                    Logger.ErrorLog(this, "Max pooling only supports nearest-neighbor IFM upscale");
                    return false;
                }
                if(upscale != ARM_EthosCommon.IfmUpscaleMode.None && (strideX != 1 || strideY != 1))
                {
                    Logger.ErrorLog(this, "A 2x2 IFM upscale requires a stride of 1x1");
                    return false;
                }
            }

            var (inputWidth, inputHeight, inputDepth) = GetTensorDimensions(ARM_EthosCommon.FeatureMap.Ifm);
            var (outputWidth, outputHeight, outputDepth) = GetOfmStripeDimensions();
            var upscaleFactor = upscale == ARM_EthosCommon.IfmUpscaleMode.None ? 1 : 2;
            // Taps are bounded by the upscaled extent; GetUpscaledFeatureMapValue maps them back
            // to stored elements.
            var upscaledWidth = inputWidth * upscaleFactor;
            var upscaledHeight = inputHeight * upscaleFactor;

            if(!TryReadFeatureMap(ARM_EthosCommon.FeatureMap.Ifm, inputWidth, inputHeight, inputDepth, out var input)
                || !TryReadFeatureMap(ARM_EthosCommon.FeatureMap.Ofm, outputWidth, outputHeight, outputDepth, out var output))
            {
                return false;
            }

            // Top and left use 15 bits and bottom and right 16 bits. Bottom and right only decide
            // paddingPresent here, because the input extent bounds the taps.
            var paddingTop = BitHelper.GetValue(commandRegisters.IfmPadTop, 0, 15);
            var paddingLeft = BitHelper.GetValue(commandRegisters.IfmPadLeft, 0, 15);
            var paddingBottom = BitHelper.GetValue(commandRegisters.IfmPadBottom, 0, 16);
            var paddingRight = BitHelper.GetValue(commandRegisters.IfmPadRight, 0, 16);
            var paddingPresent = paddingTop != 0 || paddingLeft != 0 || paddingBottom != 0 || paddingRight != 0;
            if(accumulatorBits == 40 && (poolMode == PoolMode.Max || (poolMode == PoolMode.Average && paddingPresent)))
            {
                Logger.ErrorLog(this, "A 40-bit accumulator is not supported for {0} pooling", poolMode);
                return false;
            }
            // Average pooling without padding uses the Normal rescale with OFM_SCALE or
            // per-channel values. With padding, it divides by the number of taps that fell inside
            // the input.
            var rescaleMode = poolMode switch
            {
                PoolMode.Max => RescaleMode.None,
                PoolMode.Average => paddingPresent ? RescaleMode.AveragePool : RescaleMode.Normal,
                PoolMode.ReduceSum => RescaleMode.ShiftOnly,
                _ => throw new UnreachableException()
            };
            // The bias/scale/shift stream is read only when a rescale uses it and per-channel
            // scaling is selected.
            if((rescaleMode == RescaleMode.Normal || rescaleMode == RescaleMode.ShiftOnly) && (commandRegisters.OfmPrecision & 0x100) == 0 && !TryUpdateBiasScaleShiftStream())
            {
                return false;
            }

            this.Log(LogLevel.Debug, "POOL configuration: kernel={0}x{1}, stride={2}x{3}, dilation={4}x{5}, output={6}x{7}x{8}, pad={9},{10},{11},{12}, mode={13}",
                kernelWidth, kernelHeight, strideX, strideY, dilationX, dilationY, outputWidth, outputHeight, outputDepth,
                paddingTop, paddingLeft, paddingBottom, paddingRight, poolMode);

            // Reuse needs input channel c to equal output channel c and needs no upscaling,
            // because the dense array is indexed by stored coordinates and output channel.
            var decodedInput = poolMode != PoolMode.ReduceSum && upscale == ARM_EthosCommon.IfmUpscaleMode.None && inputDepth == outputDepth
                ? DecodeInputForReuseIfBeneficial(input, (double)outputHeight * outputWidth * outputDepth * kernelHeight * kernelWidth)
                : null;
            for(var row = 0; row < outputHeight; row++)
            {
                for(var column = 0; column < outputWidth; column++)
                {
                    for(var channel = 0; channel < outputDepth; channel++)
                    {
                        // With no valid tap, max keeps int.MinValue, which the activation stage
                        // clamps to the OFM minimum.
                        long accumulator = poolMode == PoolMode.Max ? int.MinValue : 0;
                        var validCount = 0;

                        if(poolMode == PoolMode.ReduceSum)
                        {
                            // Unlike MAX and AVERAGE, REDUCE_SUM iterates over all input channels.
                            for(var inputChannel = 0; inputChannel < inputDepth; inputChannel++)
                            {
                                // The sum reads the input at the output's row and column, with no
                                // kernel, stride or padding.
                                var inputValue = GetFeatureMapValue(input, row, column, inputChannel);
                                accumulator += inputValue;
                            }
                        }
                        else
                        {
                            for(var kernelY = 0; kernelY < kernelHeight; kernelY++)
                            {
                                for(var kernelX = 0; kernelX < kernelWidth; kernelX++)
                                {
                                    // For example, padLeft 1, stride 2, dilation 1, column 3 and
                                    // kernelX 0 give x = 5.
                                    var x = -paddingLeft + column * strideX + kernelX * dilationX;
                                    var y = -paddingTop + row * strideY + kernelY * dilationY;
                                    // Padding taps contribute nothing and are not counted in
                                    // validCount.
                                    if(x < 0 || y < 0 || x >= upscaledWidth || y >= upscaledHeight)
                                    {
                                        continue;
                                    }
                                    validCount++;
                                    var inputValue = decodedInput != null
                                        ? decodedInput[(y * inputWidth + x) * inputDepth + channel]
                                        : GetUpscaledFeatureMapValue(input, y, x, channel, upscale);

                                    if(poolMode == PoolMode.Max)
                                    {
                                        accumulator = Math.Max(accumulator, inputValue);
                                    }
                                    else
                                    {
                                        accumulator += inputValue;
                                    }
                                }
                            }
                        }

                        if(poolMode != PoolMode.Max)
                        {
                            // Sums wrap to the accumulator width, while max values are passed on
                            // unwrapped.
                            accumulator = Accumulate(0, accumulator, accumulatorBits);
                        }

                        if(!WriteAccumulator(output, row, column, channel, accumulator, rescaleMode, activation, validCount))
                        {
                            return false;
                        }
                    }
                }
            }

            return WriteFeatureMap(output);
        }

        /// <summary>
        /// Convolution and depthwise convolution share this path. The IFM extent is derived from
        /// the OFM size, kernel, stride and padding. The IFM and OFM are read, weights and (for
        /// per-channel scaling) bias/scale/shift streams are decoded, and each output element sums
        /// input times weight over the in-bounds taps before being rescaled and activated.
        /// </summary>
        private bool ExecuteConv(bool isDepthwise)
        {
            int kernelHeight = commandRegisters.KernelHeightM1 + 1;
            int kernelWidth = commandRegisters.KernelWidthM1 + 1;
            int outputHeight = commandRegisters.OfmHeightM1 + 1;
            int outputWidth = commandRegisters.OfmWidthM1 + 1;
            int outputDepth = commandRegisters.OfmDepthM1 + 1;
            var (strideX, strideY) = GetKernelStrides();

            int dilationHeight = BitHelper.GetValue(commandRegisters.KernelStride, 4, 1) + 1;
            int dilationWidth = BitHelper.GetValue(commandRegisters.KernelStride, 3, 1) + 1;

            // Convolution uses 7-bit top/left and 8-bit bottom/right padding fields, narrower than
            // the pooling fields.
            var paddingTop = BitHelper.GetValue(commandRegisters.IfmPadTop, 0, 7);
            var paddingLeft = BitHelper.GetValue(commandRegisters.IfmPadLeft, 0, 7);
            var paddingBottom = BitHelper.GetValue(commandRegisters.IfmPadBottom, 0, 8);
            var paddingRight = BitHelper.GetValue(commandRegisters.IfmPadRight, 0, 8);

            var paddingVertical = paddingTop + paddingBottom;
            var paddingHorizontal = paddingLeft + paddingRight;

            //this value includes stride and param padding
            var inputHeight = commandRegisters.OfmHeightM1 * strideY + kernelHeight - paddingVertical;
            // For example, OFM height 8 (M1 = 7), stride 1, kernel 3 and padding 1 + 1 give 7 + 3
            // - 2 = 8 input rows.
            var inputWidth = commandRegisters.OfmWidthM1 * strideX + kernelWidth - paddingHorizontal;
            // Depthwise reads one input channel per output channel.
            var inputDepth = isDepthwise ? outputDepth : commandRegisters.IfmDepthM1 + 1;

            var (inputSigned, ifmTypeSize) = ARM_EthosCommon.DecodeActivationType(commandRegisters.IfmPrecision, false, true);
            var (outputSigned, ofmTypeSize) = ARM_EthosCommon.DecodeActivationType(commandRegisters.OfmPrecision, true, true);

            // A 32-bit IFM is rejected, and unsigned types are allowed only at 8 bits.
            if(ifmTypeSize == 0 || ofmTypeSize == 0 || (!inputSigned && ifmTypeSize != 1) || (!outputSigned && ofmTypeSize != 1) || ifmTypeSize == 4)
            {
                Logger.ErrorLog(this, "Invalid precision: IFM=0x{0:X4}, OFM=0x{1:X4}",
                    commandRegisters.IfmPrecision, commandRegisters.OfmPrecision);
                return false;
            }
            if(!HasValidLayout(ARM_EthosCommon.FeatureMap.Ifm) || !HasValidLayout(ARM_EthosCommon.FeatureMap.Ofm))
            {
                Logger.ErrorLog(this, "Invalid feature map layout");
                return false;
            }

            // Kernel sizes here are dilated extents: at least one side must be at most 64 and the
            // area at most 4096.
            if(!ValidateParameter(kernelHeight <= 64 || kernelWidth <= 64, "Both kernel height and width higher than 64"))
                return false;
            if(!ValidateParameter(kernelHeight * kernelWidth <= 64 * 64, "Dilated kernel surface higher than 64*64"))
                return false;
            if(!ValidateParameter(inputHeight >= 1, "Input height lower than 1"))
                return false;
            if(!ValidateParameter(inputWidth >= 1, "Input width lower than 1"))
                return false;

            if(!TryPrepareActivation(out var activation))
            {
                Logger.ErrorLog(this, "Activation {0} is invalid", commandRegisters.Activation);
                return false;
            }
            if(!TryGetIfmUpscale(out var upscale))
            {
                return false;
            }
            // Upscaling with a stride above 1 fails without a log entry of its own.
            if(upscale != ARM_EthosCommon.IfmUpscaleMode.None)
            {
                if(strideX > 1 || strideY > 1)
                    return false;
            }
            var upscaleFactor = upscale == ARM_EthosCommon.IfmUpscaleMode.None ? 1 : 2;
            FeatureMapTiles input, output;
            // With upscaling, only half the derived extent is stored; for example, a 16-column
            // extent reads 8 columns.
            if(!TryReadFeatureMap(ARM_EthosCommon.FeatureMap.Ifm, inputWidth / upscaleFactor, inputHeight / upscaleFactor, inputDepth, out input)
                || !TryReadFeatureMap(ARM_EthosCommon.FeatureMap.Ofm, outputWidth, outputHeight, outputDepth, out output))
            {
                return false;
            }

            if(!ValidateOperationRegisters(false) || !TryGetAccumulatorBits(out var accumulatorBits))
            {
                return false;
            }
            // Decodes the weights into this.weights in [output channel][y][x][input channel]
            // order, matching weightOffset below.
            if(!TryUpdateWeights(isDepthwise))
            {
                return false;
            }
            if((commandRegisters.OfmPrecision & 0x100) == 0 && !TryUpdateBiasScaleShiftStream())
            {
                return false;
            }

            this.Log(LogLevel.Debug, "Conv2D configuration: kernel={0}x{1}, stride={2}x{3}, dilation={4}x{5}, output={6}x{7}x{8}",
                kernelWidth, kernelHeight, strideX, strideY, dilationWidth, dilationHeight, outputWidth, outputHeight, outputDepth);
            // Tap counts are ceil(extent / dilation); for example, 5 with dilation 2 gives 3.
            var derivedKernelHeight = (kernelHeight + dilationHeight - 1) / dilationHeight;
            var derivedKernelWidth = (kernelWidth + dilationWidth - 1) / dilationWidth;
            var derivedKernelDepth = isDepthwise ? 1 : inputDepth;
            var weightsPerKernelRow = derivedKernelWidth * derivedKernelDepth;
            var weightsPerOutputChannel = derivedKernelHeight * weightsPerKernelRow;
            long[] decodedInput = null;
            if(upscale == ARM_EthosCommon.IfmUpscaleMode.None)
            {
                var inputChannelsPerOutput = isDepthwise ? 1 : inputDepth;
                var estimatedReads = (double)outputHeight * outputWidth * outputDepth * derivedKernelHeight * derivedKernelWidth * inputChannelsPerOutput;
                decodedInput = DecodeInputForReuseIfBeneficial(input, estimatedReads);
            }
            for(int oc = 0; oc < outputDepth; oc++)
            {
                var weights = this.weights.AsSpan(oc * weightsPerOutputChannel, weightsPerOutputChannel);

                for(int row = 0; row < outputHeight; row++)
                {
                    for(int column = 0; column < outputWidth; column++)
                    {
                        long acc = 0;
                        // kernelY * dilation < kernelHeight runs exactly derivedKernelHeight taps.
                        for(int kernelY = 0; kernelY * dilationHeight < kernelHeight; kernelY++)
                        {
                            for(int kernelX = 0; kernelX * dilationWidth < kernelWidth; kernelX++)
                            {
                                var inputY = -paddingTop + row * strideY + kernelY * dilationHeight;
                                var inputX = -paddingLeft + column * strideX + kernelX * dilationWidth;
                                // The bounds are the derived input extent, so taps landing in
                                // padding are skipped.
                                if(inputY < 0 || inputY >= inputHeight || inputX < 0 || inputX >= inputWidth)
                                    continue;
                                var inputPixelOffset = decodedInput == null ? 0 : (inputY * inputWidth + inputX) * inputDepth;
                                var weightOffset = kernelY * weightsPerKernelRow + kernelX * derivedKernelDepth;
                                if(isDepthwise)
                                {
                                    // Depthwise pairs output channel oc with input channel oc and
                                    // one weight per tap.
                                    long nextInput = decodedInput != null
                                        ? decodedInput[inputPixelOffset + oc]
                                        : GetUpscaledFeatureMapValue(input, inputY, inputX, oc, upscale);
                                    int nextWeight = weights[weightOffset];
                                    acc += nextInput * nextWeight;
                                }
                                else
                                {
                                    var weightSlice = weights.Slice(weightOffset, inputDepth);
                                    if(decodedInput != null)
                                    {
                                        var inputSlice = decodedInput.AsSpan(inputPixelOffset, inputDepth);
                                        // Integer addition is associative, so four partial sums
                                        // give the same total as one running sum.
                                        long partialSum0 = 0, partialSum1 = 0, partialSum2 = 0, partialSum3 = 0;
                                        int i = 0;
                                        for(; i <= inputSlice.Length - 4; i += 4)
                                        {
                                            partialSum0 += inputSlice[i + 0] * weightSlice[i + 0];
                                            partialSum1 += inputSlice[i + 1] * weightSlice[i + 1];
                                            partialSum2 += inputSlice[i + 2] * weightSlice[i + 2];
                                            partialSum3 += inputSlice[i + 3] * weightSlice[i + 3];
                                        }
                                        acc = acc + partialSum0 + partialSum1 + partialSum2 + partialSum3;
                                        for(; i < inputSlice.Length; i++)
                                        {
                                            acc += inputSlice[i] * weightSlice[i];
                                        }
                                    }
                                    else
                                    {
                                        for(int ic = 0; ic < weightSlice.Length; ic++)
                                        {
                                            long nextInput = GetUpscaledFeatureMapValue(input, inputY, inputX, ic, upscale);
                                            acc += nextInput * weightSlice[ic];
                                        }
                                    }
                                }
                            }
                        }

                        // Wraps to the accumulator width; TryRescale then adds the bias and
                        // scales.
                        acc = Accumulate(0, acc, accumulatorBits);
                        if(!WriteAccumulator(output, row, column, oc, acc, RescaleMode.Normal, activation))
                        {
                            return false;
                        }
                    }
                }
            }
            return WriteFeatureMap(output);
        }

        /// <summary>
        /// Logs the failure text and returns the condition unchanged, so callers can chain checks.
        /// </summary>
        private bool ValidateParameter(bool result, string errorMessage)
        {
            if(!result)
            {
                Logger.ErrorLog(this, "Parameters set for CONV operation are invalid: {0}", errorMessage);
            }
            return result;
        }
        #endregion

        #region Registers declaration
        private void DefineRegisters()
        {
            // ID always reads the fixed Identifier value.
            Registers.Id.Define(this, Identifier, true);

            // STATUS fields back the flags this class sets. The history mask is bits 16..31 and is
            // cleared through the command register.
            Registers.Status.Define(this)
                .WithValueField(16, 16, out irqHistoryMask, FieldMode.Read, name: "irq_history_mask")
                .WithTag("faulting_channel", 12, 4)
                .WithTag("faulting_interface", 11, 1)
                .WithReservedBits(9, 2)
                .WithTaggedFlag("ecc_fault", 8)
                .WithTaggedFlag("wd_fault", 7)
                .WithTaggedFlag("pmu_irq_raised", 6)
                .WithFlag(5, out commandEndReached, FieldMode.Read, name: "cmd_end_reached")
                .WithFlag(4, out commandParseError, FieldMode.Read, name: "cmd_parse_error")
                .WithFlag(3, FieldMode.Read, valueProviderCallback: _ => false, name: "reset_status")
                .WithFlag(2, out busStatus, FieldMode.Read, name: "bus_status")
                .WithFlag(1, out irqRaised, FieldMode.Read, name: "irq_raised")
                .WithFlag(0, out isRunning, FieldMode.Read, name: "state")
            ;
            // The command register's reset value 0xC sets the power_q_enable and clock_q_enable
            // bits.
            Registers.Command.Define(this, 0xC)
                .WithValueField(16, 16, FieldMode.Read | FieldMode.Write, writeCallback: (a, value) =>
                {
                    // Writing ones clears those history bits; for example, writing 0x0003 into
                    // bits 16..31 clears history bits 0 and 1.
                    irqHistoryMask.Value &= ~value;
                }, name: "clear_irq_history")
                .WithReservedBits(4, 12)
                .WithFlag(3, FieldMode.Read | FieldMode.Write, name: "power_q_enable")
                .WithFlag(2, FieldMode.Read | FieldMode.Write, name: "clock_q_enable")
                .WithFlag(1, FieldMode.Read | FieldMode.Write, writeCallback: (a, value) =>
                {
                    // Writing 1 drops irq_raised and the IRQ line. The history mask is kept.
                    if(value)
                    {
                        irqRaised.Value = false;
                        UpdateInterrupts();
                    }
                }, name: "clear_irq")
                .WithFlag(0, FieldMode.Read | FieldMode.Write, writeCallback: (a, value) =>
                {
                    // Writing 1 runs the whole queue before this write returns.
                    if(value)
                    {
                        ExecuteCommandStream();
                    }
                }, name: "transition_to_running_state")
            ;

            // Any write triggers SoftReset, which keeps the written CSL/CPL values.
            Registers.Reset.Define(this)
                .WithReservedBits(2, 30)
                .WithEnumField(1, 1, out pendingSecurityLevel, FieldMode.Read | FieldMode.Write, name: "pending_CSL")
                .WithEnumField(0, 1, out pendingPrivilegeLevel, FieldMode.Read | FieldMode.Write, name: "pending_CPL")
                .WithWriteCallback((a, b) => SoftReset())
            ;
            // QBASE0 holds the low 32 bits and QBASE1 the high 32 bits of the queue address.
            Registers.QueueBase0.Define(this)
                .WithValueField(0, 32, out queueBase0, FieldMode.Read | FieldMode.Write, writeCallback: (a, b) => QueueUpdated(), name: "QBASE0")
            ;
            Registers.QueueBase1.Define(this)
                .WithValueField(0, 32, out queueBase1, FieldMode.Read | FieldMode.Write, writeCallback: (a, b) => QueueUpdated(), name: "QBASE1")
            ;
            // QREAD is read-only and holds the offset of the command being processed or of the
            // last one reached.
            Registers.QueueRead.Define(this)
                .WithValueField(0, 32, out queueReadOffset, FieldMode.Read, name: "QREAD")
            ;
            Registers.QueueConfig.Define(this)
                .WithValueField(0, 32, FieldMode.Read | FieldMode.Write, name: "QCONFIG")
            ;
            Registers.QueueSize.Define(this)
                .WithValueField(0, 32, out queueSize, FieldMode.Read | FieldMode.Write, writeCallback: (a, b) => QueueUpdated(), name: "QSIZE")
            ;

            // The active levels are read-only and are set only by SoftReset.
            Registers.Protection.Define(this)
                .WithReservedBits(2, 30)
                .WithEnumField(1, 1, out activeSecurityLevel, FieldMode.Read, name: "active_CSL")
                .WithEnumField(0, 1, out activePrivilegeLevel, FieldMode.Read, name: "active_CPL")
            ;
            // shram_size reports 24 or 48. macs_per_cc reads 0x7 for 128 MACs and 0x8 for 256.
            Registers.Config.Define(this)
                .WithValueField(28, 4, FieldMode.Read, name: "product")
                .WithFlag(27, FieldMode.Read, name: "custom_dma")
                .WithReservedBits(16, 11)
                .WithValueField(8, 8, FieldMode.Read, valueProviderCallback: a => SharedBufferSizeInKilobytes, name: "shram_size")
                .WithValueField(4, 4, FieldMode.Read, name: "cmd_stream_version")
                .WithValueField(0, 4, FieldMode.Read, valueProviderCallback: a => (uint)(macsPerCycle == 128 ? 0x7 : 0x8), name: "macs_per_cc")
            ;
            Registers.Lock.Define(this)
                .WithValueField(0, 32, out lockValue, FieldMode.Read | FieldMode.Write, writeCallback: (oldValue, value) =>
                {
                    if(value != 0 && oldValue != 0)
                    {
                        lockValue.Value = oldValue;
                    }
                }, name: "LOCK")
            ;

            Registers.PeripheralId4.Define(this, 0x04);
            Registers.PeripheralId5.Define(this, 0x00);
            Registers.PeripheralId6.Define(this, 0x00);
            Registers.PeripheralId7.Define(this, 0x00);
            Registers.PeripheralId0.Define(this, 0x80);
            Registers.PeripheralId1.Define(this, 0xb5);
            Registers.PeripheralId2.Define(this, 0x0b);
            Registers.PeripheralId3.Define(this, 0x00);
            Registers.ComponentId0.Define(this, 0x0d);
            Registers.ComponentId1.Define(this, 0xf0);
            Registers.ComponentId2.Define(this, 0x05);
            Registers.ComponentId3.Define(this, 0xb1);

            // Sixteen 32-bit BASEP registers from 0x80, 4 bytes apart; TryGetBufferAddress pairs
            // them into eight 64-bit region bases.
            Registers.BasePointer0.DefineMany(this, BasePointerCount, (register, index) =>
            {
                register
                    .WithValueField(0, 32, out basePointers[index], FieldMode.Read | FieldMode.Write, name: $"BASEP{index}");
            }, stepInBytes: 4);
        }
        #endregion

        #region Support functions
        /// <summary>
        /// Reports 24 or 48, the same value CONFIG.shram_size shows.
        /// </summary>
        private uint SharedBufferSizeInKilobytes => (uint)sharedBuffer.Length / 1024;

        /// <summary>
        /// Reads WEIGHT_LENGTH bytes at the weight region's base + WEIGHT_BASE, decodes them into
        /// signed weights, and reorders those into the dense tensor stored in this.weights.
        /// </summary>
        private bool TryUpdateWeights(bool isDepthwise)
        {
            var length = commandRegisters.WeightLength;

            if(!TryGetBufferAddress(commandRegisters.WeightRegion, commandRegisters.WeightBase, out var address, "weight", commandRegisters.WeightLength))
            {
                return false;
            }
            var encodedWeights = sysbus.ReadBytes(address, (int)length);

            if(!TryParseWeightStream(new BitStreamReader(encodedWeights), out var weightStream))
            {
                Logger.ErrorLog(this, "Weight stream decoding aborted");
                return false;
            }
            if(!TryGenerateWeightTensor(weightStream, isDepthwise, out weights))
            {
                Logger.ErrorLog(this, "Weight stream to weight tensor conversion aborted");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads slices until a 3-bit zDiv of 7, which ends the stream after aligning to 128 bits.
        /// zDiv 0..3 means zero runs alternate with weights and zDiv 6 means no zero runs; 4 and 5
        /// are rejected. Each slice header gives a 15-bit length - 1, a 3-bit wDiv (6 rejected), a
        /// truncate flag and a new-palette flag. Running out of input throws
        /// ArgumentOutOfRangeException, which is reported as failure.
        /// </summary>
        private bool TryParseWeightStream(BitStreamReader encodedStream, out List<int> weightStream)
        {
            weightStream = new List<int>();
            var endOfStream = false;

            var currPalette = new List<uint>();
            uint currPaletteSize = 0;
            uint currDBits = 0;
            uint currPaletteSkew = 0;

            try
            {
                while(!endOfStream)
                {
                    var zDiv = encodedStream.ReadAsByte(3);

                    if(zDiv == 0b111)
                    {
                        encodedStream.AlignTo(128);
                        endOfStream = true;
                    }
                    else if(zDiv < 4 || zDiv == 0b110)
                    {
                        var sliceLength = encodedStream.ReadAsUInt32(15) + 1;
                        var wDiv = encodedStream.ReadAsByte(3);
                        if(wDiv == 0b110)
                        {
                            Logger.ErrorLog(this, "Received invalid wDiv value: {0}", wDiv);
                            return false;
                        }
                        var wTruncate = encodedStream.ReadAsBool();
                        var newPalette = encodedStream.ReadAsBool();

                        if(newPalette)
                        {
                            // A new palette reads a 5-bit skew, a 5-bit size and a 3-bit entry
                            // width, then the entries.
                            currPaletteSkew = encodedStream.ReadAsByte(5);

                            currPaletteSize = encodedStream.ReadAsByte(5);
                            // Encoded size 0 means no palette; any other value n gives n + 1
                            // entries, so 3 gives 4.
                            currPaletteSize = currPaletteSize == 0 ? 0 : currPaletteSize + 1;

                            // Palette entries are 2 to 9 bits wide.
                            currDBits = encodedStream.ReadAsByte(3) + 2u;

                            currPalette.Clear();
                            for(var i = 0; i < currPaletteSize; i++)
                            {
                                var paletteValue = encodedStream.ReadAsUInt32(currDBits);
                                currPalette.Add(paletteValue);
                            }
                        }
                        else if(weightStream.Count == 0)
                        {
                            Logger.ErrorLog(this, "Newpal must be set for the first slice");
                            return false;
                        }

                        for(var i = 0; i < sliceLength;)
                        {
                            if(!TryParseWeightChunk(encodedStream, zDiv, wDiv, currPaletteSize,
                                currDBits, sliceLength, newPalette, wTruncate, out var nextWeightIndices, out var zRuns))
                            {
                                return false;
                            }

                            if(zDiv >= 4)
                            {
                                if(zRuns.Count != 0)
                                {
                                    Logger.ErrorLog(this, "Weights chunk got decoded in non alternating mode, yet zRuns got populated");
                                    return false;
                                }
                            }
                            else
                            {
                                if(zRuns.Count == 0)
                                {
                                    Logger.ErrorLog(this, "Weights chunk got decoded in alternating mode, yet zRuns didn't get populated");
                                    return false;
                                }
                            }
                            if(zRuns.Count > 0 && newPalette)
                            {
                                // With a new palette, zRuns has one leading extra run of zeros
                                // before the first weight. Weight i is then followed by run i + 1;
                                // otherwise by run i.
                                weightStream.AddRange(Enumerable.Repeat(0, (int)zRuns[0]));
                            }

                            for(var iteratorIndex = 0; iteratorIndex < nextWeightIndices.Count; iteratorIndex++)
                            {
                                var val = nextWeightIndices[iteratorIndex];
                                ulong valueFromLut = 0;

                                if(val < currPaletteSize)
                                {
                                    // Indices below the palette size pick a palette entry; higher
                                    // ones map to index - size + skew.
                                    valueFromLut = currPalette[(int)val];
                                }
                                else
                                {
                                    valueFromLut = val - currPaletteSize + currPaletteSkew;
                                }

                                // The low bit is the sign and the rest the magnitude. For example,
                                // 5 gives -(5 >> 1) = -2 and 6 gives 3.
                                var finalValue = (int)((valueFromLut & 0x1) == 1 ? -((long)valueFromLut >> 1) : ((long)valueFromLut >> 1));
                                weightStream.Add(finalValue);
                                if(zRuns.Count > 0)
                                {
                                    weightStream.AddRange(Enumerable.Repeat(0, (int)zRuns[iteratorIndex + (newPalette ? 1 : 0)]));
                                }
                            }

                            i += nextWeightIndices.Count;
                        }
                    }
                    else
                    {
                        Logger.ErrorLog(this, "Received invalid zDiv {0}", zDiv);
                        return false;
                    }
                }
            }
            catch(ArgumentOutOfRangeException ex)
            {
                Logger.ErrorLog(this, "Ran out of buffer while reading stream: {0}", ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decodes one slice of weight indices and, in alternating mode, zero runs, each as a
        /// quotient &lt;&lt; div plus a div-bit remainder. Each loop reads quotient fields for new
        /// symbols, then the remainder bits of the symbols whose quotients the previous loop
        /// produced. The loop runs once more after the last quotient field so the final remainders
        /// are read.
        /// </summary>
        private bool TryParseWeightChunk(
        BitStreamReader encodedStream,
        uint zDiv,
        uint wDiv,
        uint paletteSize,
        uint paletteBits,
        uint sliceLength,
        bool newPalette,
        bool wTruncate,
        out List<uint> weightIndices,
        out List<uint> zRuns)
        {
            var wCount = sliceLength;
            var ziCount = sliceLength + (newPalette ? 1 : 0);

            weightIndices = new List<uint>((int)wCount);
            zRuns = new List<uint>((int)ziCount);

            const uint bitsPerWeightIndex = 12;
            // A zero-run field holds 12 bits when zDiv is below 3 and 8 bits when it is 3.
            var zerosInZiFieldPerWeightSymbol = zDiv < 3 ? 12u : 8u;
            var useFullZrun = zDiv < 4;

            var weightIndexIsEscape = wDiv == 7; // 0b111
            // With a palette, the escape remainder width is ceil(log2(size)); for example, 5
            // entries need 3 bits. Without one, it is the palette entry width.
            var paletteValueBits = paletteSize > 0 ? (uint)Math.Ceiling(Math.Log2(paletteSize)) : paletteBits;
            var wqBitsRemaining = weightIndexIsEscape ? paletteValueBits : wDiv;

            var maxWisInWiField = paletteValueBits > 5 ? 8 : 12;
            uint wq = 0;
            var decodedWeightCount = 0;
            var decodedZeroRunCount = 0;
            var wCurrLength = 0;
            var ziCurrLength = 0;
            uint zrun = 0;
            var wqIndex = 0;
            var zRunIndex = 0;
            uint wiField = 0;

            var consumeWiField = false;
            var consumeZiField = false;

            do
            {
                // wilCount is how many weights are ahead of the decoded zero runs. In alternating
                // mode, new weight fields are read only while fewer than 8 are ahead, and zero-run
                // fields only while none are behind.
                var wilCount = decodedWeightCount - decodedZeroRunCount;
                var wiFieldIsEmpty = (wilCount < 8 || !useFullZrun) && decodedWeightCount < wCount;
                var ziFieldIsEmpty = (wilCount >= 0) && useFullZrun && decodedZeroRunCount < ziCount;

                if(wiFieldIsEmpty && !weightIndexIsEscape)
                {
                    wiField = encodedStream.ReadAsUInt32(bitsPerWeightIndex);
                }

                if(ziFieldIsEmpty)
                {
                    var zirc = encodedStream.ReadAsUInt32(zerosInZiFieldPerWeightSymbol);

                    // Each 1 bit lengthens the current run and each 0 bit closes it. Runs beyond
                    // ziCount are counted but not stored.
                    for(var zerosIterator = 0; zerosIterator < zerosInZiFieldPerWeightSymbol; zerosIterator++)
                    {
                        if(((zirc >> zerosIterator) & 0x1) == 1)
                        {
                            zrun++;
                        }
                        else
                        {
                            if(decodedZeroRunCount < ziCount)
                                zRuns.Add(zrun << (int)zDiv);

                            decodedZeroRunCount++;
                            zrun = 0;
                        }
                    }
                }

                if(wiFieldIsEmpty && !weightIndexIsEscape)
                {
                    uint numberOfOnesInZerosBits = 0;
                    for(var j = 0; j < bitsPerWeightIndex; j++)
                        numberOfOnesInZerosBits += (wiField >> j) & 0x1;

                    // One extra bit is read per set bit of the 12-bit field, so the field decides
                    // how many bits follow.
                    var zeros = encodedStream.ReadAsUInt32(numberOfOnesInZerosBits);

                    var zerosBitIndex = 0;
                    // Each position adds 0, 1 or 2 to the quotient. A 2 continues the symbol
                    // unless wTruncate is set, while 0 or 1 closes it. For example, positions
                    // giving 2 then 1 produce quotient 3, stored as 3 << wDiv and completed by the
                    // remainder later.
                    for(var zerosIterator = 0; zerosIterator < bitsPerWeightIndex && decodedWeightCount < wCount; zerosIterator++)
                    {
                        var tempPrecedingZeros = 0u;
                        if(((wiField >> zerosIterator) & 0x1) == 1)
                        {
                            tempPrecedingZeros = 1 + ((zeros >> zerosBitIndex) & 0x1);
                            zerosBitIndex++;
                        }

                        wq += tempPrecedingZeros;

                        if(tempPrecedingZeros < 2 || wTruncate)
                        {
                            if(wq >= 32)
                            {
                                Logger.ErrorLog(this, "Invalid weight chunk decode, wq larger than 32");
                                return false;
                            }
                            weightIndices.Add(wq << (int)wDiv);
                            decodedWeightCount++;
                            wq = 0;
                        }
                    }
                }

                if(wiFieldIsEmpty && weightIndexIsEscape)
                {
                    // wDiv 7 stores zero quotients for up to 8 or 12 symbols per loop; their whole
                    // value comes from remainder bits.
                    for(var symbolIterator = 0; symbolIterator < maxWisInWiField && decodedWeightCount < wCount; symbolIterator++, decodedWeightCount++)
                    {
                        weightIndices.Add(0U);
                    }
                }

                if(consumeWiField)
                {
                    // These remainders belong to quotients produced in the previous loop, up to
                    // wqIndex.
                    while(wCurrLength < wqIndex && wCurrLength < wCount)
                    {
                        weightIndices[wCurrLength++] += encodedStream.ReadAsUInt32(wqBitsRemaining);
                    }
                }
                if(consumeZiField)
                {
                    while(ziCurrLength < zRunIndex && ziCurrLength < ziCount)
                    {
                        zRuns[ziCurrLength++] += encodedStream.ReadAsUInt32(zDiv);
                    }
                }
                consumeWiField = wiFieldIsEmpty;
                wqIndex = decodedWeightCount;
                consumeZiField = ziFieldIsEmpty;
                zRunIndex = decodedZeroRunCount;

            } while(consumeWiField || consumeZiField);
            return true;
        }

        /// <summary>
        /// Rearranges the decoded stream into a dense [ofm][y][x][ifm] tensor by walking the same
        /// nested order the stream was packed in: OFM blocks, IFM depth steps of 16 or 32, kernel
        /// sub-blocks sized by the accumulator width and dilation, cache lines rounded up in
        /// length, then 8 OFM by 8 IFM groups. Positions outside the tensor must decode to 0 and
        /// are skipped.
        /// </summary>
        private bool TryGenerateWeightTensor(List<int> weightStream, bool isDepthwise, out int[] weightTensor)
        {
            var yStrideIsTwo = BitHelper.GetValue(commandRegisters.KernelStride, 2, 1) == 1;
            var kernelHeightMinus1 = commandRegisters.KernelHeightM1;
            var kernelWidthMinus1 = commandRegisters.KernelWidthM1;
            var dilationXShift = BitHelper.GetValue(commandRegisters.KernelStride, 3, 1);
            var dilationYShift = BitHelper.GetValue(commandRegisters.KernelStride, 4, 1);
            // + binds before >>, so this is (M1 + 2^shift) >> shift; for example, M1 = 4 with a
            // shift of 1 gives 3.
            var derivedKernelHeight = kernelHeightMinus1 + (1 << dilationYShift) >> dilationYShift;
            var derivedKernelWidth = kernelWidthMinus1 + (1 << dilationXShift) >> dilationXShift;

            int ofmDepth = commandRegisters.OfmDepthM1 + 1;
            var ifmDepth = commandRegisters.IfmDepthM1 + 1;
            var ofmBlockDepth = commandRegisters.OfmBlkDepthM1 + 1;

            // Bit 5 selects a width of 4 instead of 8. Dilation halves the dense stride, so 8
            // becomes 4.
            var accumulatorBufferWidth = BitHelper.GetValue(commandRegisters.KernelStride, 5, 1) == 1 ? 4 : 8;
            int denseRepresentationXStride = accumulatorBufferWidth >> dilationXShift;
            int denseRepresentationYStride = accumulatorBufferWidth >> dilationYShift;
            var derivedKernelDepth = isDepthwise ? 1 : ifmDepth;

            weightTensor = new int[
                checked(ofmDepth * derivedKernelHeight * derivedKernelWidth * derivedKernelDepth)
            ];

            // IFM precision bits 2..3: 0 is 8-bit and 2 is 32-bit (rejected); any other value is
            // treated as 16-bit.
            var inputPrecision = BitHelper.GetValue(commandRegisters.IfmPrecision, 2, 2);
            if(inputPrecision == 2)
            {
                Logger.ErrorLog(this, "32 bit precision is unsupported for weight stream");
                return false;
            }

            var consideredInputPrecision = inputPrecision == 0 ? 8 : 16;
            // IFM depth is walked in steps of 16 in Y-stride-2 mode or for 16-bit input, otherwise
            // in steps of 32.
            var ifmDepthStride = (yStrideIsTwo || consideredInputPrecision == 16) ? 16 : 32;

            int iter = 0;
            for(int ofmDZ = 0; ofmDZ < ofmDepth; ofmDZ += ofmBlockDepth)
            {
                for(int idZ = 0; idZ < (isDepthwise ? 1 : ifmDepth); idZ += ifmDepthStride)
                {
                    for(int dRYoff = 0; dRYoff < derivedKernelHeight; dRYoff += denseRepresentationYStride)
                    {
                        var innerRepresentationYStride = Math.Min(derivedKernelHeight - dRYoff, denseRepresentationYStride);
                        for(int dRXoff = 0; dRXoff < derivedKernelWidth; dRXoff += denseRepresentationXStride)
                        {
                            var innerRepresentationXStride = Math.Min(derivedKernelWidth - dRXoff, denseRepresentationXStride);
                            var cacheLineDerivedKernelWeights = innerRepresentationXStride * innerRepresentationYStride;
                            // Cache lines are rounded up in length. In stride-2 mode a 16-bit IFM
                            // rounds to a multiple of 2 and an 8-bit IFM to a multiple of 4;
                            // depthwise rounds to 4. For example, 3x3 = 9 becomes 12, or 10 for
                            // 16-bit.
                            if(yStrideIsTwo)
                            {
                                if(consideredInputPrecision == 16)
                                {
                                    cacheLineDerivedKernelWeights = (cacheLineDerivedKernelWeights + 1) / 2 * 2;
                                }
                                else if(consideredInputPrecision == 8)
                                {
                                    cacheLineDerivedKernelWeights = (cacheLineDerivedKernelWeights + 3) / 4 * 4;
                                }
                            }
                            else if(isDepthwise)
                            {
                                cacheLineDerivedKernelWeights = (cacheLineDerivedKernelWeights + 3) / 4 * 4;
                            }

                            int localIdZ = Math.Min(16, ifmDepth - idZ);

                            // In stride-2 mode the IFM depth slice is walked here in steps of 8;
                            // otherwise dRZ walks it.
                            for(int dRY = 0; dRY < (yStrideIsTwo && !isDepthwise ? localIdZ : 1); dRY += 8)
                            {
                                for(int ofmZ = 0; ofmZ < Math.Min(ofmBlockDepth, ofmDepth - ofmDZ); ofmZ += 8)
                                {
                                    for(int byteIdx = 0; byteIdx < cacheLineDerivedKernelWeights; byteIdx++)
                                    {
                                        int xOffset = byteIdx % innerRepresentationXStride;
                                        int yOffset = byteIdx / innerRepresentationXStride;
                                        for(int dRZ = 0; dRZ < (yStrideIsTwo || isDepthwise ? 1 : ifmDepthStride); dRZ += 8)
                                        {
                                            int yDilatedKernelOffset = yStrideIsTwo ? dRY : dRZ;
                                            for(int ofmZInner = 0; ofmZInner < 8; ofmZInner++)
                                            {
                                                for(int ifmZ = 0; ifmZ < (isDepthwise ? 1 : 8); ifmZ++)
                                                {
                                                    int xIdx = dRXoff + xOffset;
                                                    int yIdx = dRYoff + yOffset;
                                                    int ifmZIdx = idZ + yDilatedKernelOffset + ifmZ;
                                                    int ofmZIdx = ofmDZ + ofmZ + ofmZInner;
                                                    // Padding positions still consume a stream value,
                                                    // which keeps iter aligned with the packed order.
                                                    if(yOffset >= innerRepresentationYStride || ifmZIdx >= ifmDepth || ofmZIdx >= ofmDepth)
                                                    {
                                                        if(weightStream[iter++] != 0)
                                                        {
                                                            Logger.ErrorLog(this, "Read different value than 0 from out of bounds weight stream coordinates.");
                                                            return false;
                                                        }
                                                        continue;
                                                    }
                                                    // Same layout ExecuteConv indexes: ((ofm * H + y) *
                                                    // W + x) * D + ifm.
                                                    weightTensor[(((ofmZIdx * derivedKernelHeight) + yIdx) * derivedKernelWidth + xIdx) * derivedKernelDepth + ifmZIdx] = weightStream[iter++];
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces all three per-channel lists, then reads SCALE_LENGTH bytes at the scale
        /// region's base + SCALE_BASE.
        /// </summary>
        private bool TryUpdateBiasScaleShiftStream()
        {
            biasStream = new List<long>();
            scaleStream = new List<long>();
            shiftStream = new List<int>();

            if(!TryGetBufferAddress(commandRegisters.ScaleRegion, commandRegisters.ScaleBase, out var scaleAddress, "bias, scale, shift", commandRegisters.ScaleLength))
            {
                return false;
            }
            var encodedBSS = sysbus.ReadBytes(scaleAddress, (int)commandRegisters.ScaleLength);
            if(!TryParseBiasScaleShiftStream(new BitStreamReader(encodedBSS)))
            {
                Logger.ErrorLog(this, "Bias, scale, shift stream decoding aborted");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads one 80-bit record per output channel: a 40-bit signed bias, a 32-bit unsigned
        /// scale, a 6-bit shift and 2 reserved bits. For example, 16 channels need 160 bytes; too
        /// few bytes make the reader throw, which is reported as failure.
        /// </summary>
        private bool TryParseBiasScaleShiftStream(BitStreamReader encodedStream)
        {
            int biasScaleShiftCount = commandRegisters.OfmDepthM1 + 1;
            try
            {
                for(int i = 0; i < biasScaleShiftCount; i++)
                {
                    biasStream.Add((long)BitHelper.SignExtend(encodedStream.ReadAsUInt64(40), 40)); //40-bit signed
                    scaleStream.Add(encodedStream.ReadAsUInt32(32));           //32-bit unsigned
                    shiftStream.Add(encodedStream.ReadAsByte(6));              //06-bit unsigned
                    ValidateReserved(encodedStream.ReadAsUInt64(2));
                }
            }
            catch(ArgumentOutOfRangeException ex)
            {
                Logger.ErrorLog(this, "Run out of buffer while reading stream: {0}", ex.Message);
                return false;
            }
            return true;
        }

        private void ValidateReserved(UInt64 reserved)
        {
            // Non-zero reserved bits only log a warning; decoding continues.
            if(reserved > 0) Logger.WarningLog(this, "Received 1 when reading reserved sequence");
        }

        /// <summary>
        /// 256 unsigned samples that InterpolateLookupTable uses for both tanh and sigmoid.
        /// </summary>
        private static readonly ushort[] SigmoidTable = {
            32768, 33451, 34133, 34813, 35493, 36169, 36843, 37513, 38180, 38841, 39498, 40149, 40794, 41432, 42064, 42688,
            43304, 43912, 44511, 45102, 45683, 46255, 46817, 47369, 47911, 48443, 48964, 49475, 49975, 50464, 50942, 51409,
            51865, 52311, 52745, 53169, 53581, 53983, 54374, 54755, 55125, 55485, 55834, 56174, 56503, 56823, 57133, 57433,
            57724, 58007, 58280, 58544, 58800, 59048, 59288, 59519, 59743, 59959, 60168, 60370, 60565, 60753, 60935, 61110,
            61279, 61441, 61599, 61750, 61896, 62036, 62172, 62302, 62428, 62549, 62666, 62778, 62886, 62990, 63090, 63186,
            63279, 63368, 63454, 63536, 63615, 63691, 63765, 63835, 63903, 63968, 64030, 64090, 64148, 64204, 64257, 64308,
            64357, 64405, 64450, 64494, 64536, 64576, 64614, 64652, 64687, 64721, 64754, 64786, 64816, 64845, 64873, 64900,
            64926, 64950, 64974, 64997, 65019, 65039, 65060, 65079, 65097, 65115, 65132, 65149, 65164, 65179, 65194, 65208,
            65221, 65234, 65246, 65258, 65269, 65280, 65291, 65301, 65310, 65319, 65328, 65337, 65345, 65352, 65360, 65367,
            65374, 65381, 65387, 65393, 65399, 65404, 65410, 65415, 65420, 65425, 65429, 65433, 65438, 65442, 65445, 65449,
            65453, 65456, 65459, 65462, 65465, 65468, 65471, 65474, 65476, 65479, 65481, 65483, 65485, 65488, 65489, 65491,
            65493, 65495, 65497, 65498, 65500, 65501, 65503, 65504, 65505, 65507, 65508, 65509, 65510, 65511, 65512, 65513,
            65514, 65515, 65516, 65517, 65517, 65518, 65519, 65520, 65520, 65521, 65522, 65522, 65523, 65523, 65524, 65524,
            65525, 65525, 65526, 65526, 65526, 65527, 65527, 65528, 65528, 65528, 65529, 65529, 65529, 65529, 65530, 65530,
            65530, 65530, 65531, 65531, 65531, 65531, 65531, 65532, 65532, 65532, 65532, 65532, 65532, 65533, 65533, 65533,
            65533, 65533, 65533, 65533, 65533, 65534, 65534, 65534, 65534, 65534, 65534, 65534, 65534, 65534, 65534, 65535
        };
        #endregion

        #region Variables
        //register fields
        private readonly IValueRegisterField[] basePointers = new IValueRegisterField[BasePointerCount];
        /// <summary>
        /// OR of every OP_STOP/OP_IRQ parameter since the last clear through the command register.
        /// </summary>
        private IValueRegisterField irqHistoryMask;
        private IFlagRegisterField commandEndReached;
        /// <summary>
        /// Sticky. While set, new queues are ignored.
        /// </summary>
        private IFlagRegisterField commandParseError;
        /// <summary>
        /// Checked together with the parse error before a queue starts.
        /// </summary>
        private IFlagRegisterField busStatus;
        private IFlagRegisterField irqRaised;
        /// <summary>
        /// STATUS.state. Set at queue start; cleared by OP_STOP or ParseError.
        /// </summary>
        private IFlagRegisterField isRunning;
        private IValueRegisterField lockValue;
        private IValueRegisterField queueBase0;
        private IValueRegisterField queueBase1;
        /// <summary>
        /// Byte offset of the current command inside the queue; ParseError and the logs report it.
        /// </summary>
        private IValueRegisterField queueReadOffset;
        private IValueRegisterField queueSize;
        private IEnumRegisterField<SecurityLevel> pendingSecurityLevel;
        private IEnumRegisterField<PrivilegeLevel> pendingPrivilegeLevel;
        private IEnumRegisterField<SecurityLevel> activeSecurityLevel;
        private IEnumRegisterField<PrivilegeLevel> activePrivilegeLevel;

        // internal variables
        private readonly byte[] sharedBuffer;
        private readonly int macsPerCycle;
        /// <summary>
        /// Indexed by output channel and filled by TryParseBiasScaleShiftStream; bias and scale are
        /// shared with shift below.
        /// </summary>
        private List<long> biasStream;
        private List<long> scaleStream;
        private List<int> shiftStream;
        /// <summary>
        /// Dense weight tensor of the latest convolution, indexed as in TryGenerateWeightTensor.
        /// </summary>
        private int[] weights;
        /// <summary>
        /// Values persist across operations and queue submissions until Reset, so a stream only
        /// needs to set what changes.
        /// </summary>
        private CommandRegisterState commandRegisters = new CommandRegisterState();
        private readonly DmaEngine dmaEngine;
        /// <summary>
        /// Upper bound for QSIZE: 16 MiB.
        /// </summary>
        private const uint MaximumCommandBytes = 0x1000000;
        /// <summary>
        /// Values of the 6-bit encoding field in command bits 10..15.
        /// </summary>
        private const uint Cmd0Encoding = 0;
        private const uint Cmd1Encoding = 0x10;
        /// <summary>
        /// Upper bound for one tile buffer read: 16 MiB.
        /// </summary>
        private const long MaximumFeatureMapBytes = 0x1000000;
        /// <summary>
        /// The lookup-table area is the last 2048 bytes of the shared buffer, split into 256-byte
        /// slots.
        /// </summary>
        private const int LutAreaBytes = 2048;
        private const int LutSlotBytes = 256;
        private const uint Identifier = 0x10104201;
        /// <summary>
        /// 16 BASEP registers form 8 64-bit regions.
        /// </summary>
        private const uint BasePointerCount = 16;

        /// <summary>
        /// Raw copies of the setter commands. "M1" fields hold size minus one. Addresses are
        /// unsigned 48-bit and strides are signed 48-bit values.
        /// </summary>
        private sealed class CommandRegisterState
        {
            // CMD0
            public ushort IfmPadTop, IfmPadLeft, IfmPadRight, IfmPadBottom;
            public ushort IfmDepthM1, IfmPrecision, IfmUpscale, IfmZeroPoint;
            public ushort IfmWidth0M1, IfmHeight0M1, IfmHeight1M1, IfmIbEnd, IfmRegion;
            public ushort OfmWidthM1, OfmHeightM1, OfmDepthM1, OfmPrecision;
            public ushort OfmBlkWidthM1, OfmBlkHeightM1, OfmBlkDepthM1, OfmZeroPoint;
            public ushort OfmWidth0M1, OfmHeight0M1, OfmHeight1M1, OfmRegion;
            public ushort KernelWidthM1, KernelHeightM1, KernelStride, ParallelMode, AccFormat;
            public ushort Activation, ActivationMin, ActivationMax;
            public ushort WeightRegion, ScaleRegion, AbStart, Blockdep, Dma0SrcRegion, Dma0DstRegion;
            public ushort Ifm2Broadcast, Ifm2Scalar, Ifm2Precision, Ifm2ZeroPoint;
            public ushort Ifm2Width0M1, Ifm2Height0M1, Ifm2Height1M1, Ifm2IbStart, Ifm2Region;

            // CMD1
            public ulong IfmBase0, IfmBase1, IfmBase2, IfmBase3;
            public long IfmStrideX, IfmStrideY, IfmStrideC;
            public ulong OfmBase0, OfmBase1, OfmBase2, OfmBase3;
            public long OfmStrideX, OfmStrideY, OfmStrideC;
            public ulong WeightBase;
            public uint WeightLength;
            public ulong ScaleBase;
            public uint ScaleLength;
            public uint OfmScale;
            public byte OfmScaleShift;
            public uint OpaScale;
            public byte OpaScaleShift;
            public uint OpbScale;
            public ulong Dma0Src, Dma0Dst, Dma0Len, Dma0Skip0, Dma0Skip1;
            public ulong Ifm2Base0, Ifm2Base1, Ifm2Base2, Ifm2Base3;
            public long Ifm2StrideX, Ifm2StrideY, Ifm2StrideC;
            public ulong Weight1Base;
            public uint Weight1Length;
            public ulong Scale1Base;
            public uint Scale1Length;
        }

        /// <summary>
        /// Byte offsets of the 32-bit registers in the 0x1000-byte window.
        /// </summary>
        private enum Registers : long
        {
            Id = 0x00,
            Status = 0x04,
            Command = 0x08,
            Reset = 0x0C,
            QueueBase0 = 0x10, QueueBase1 = 0x14,
            QueueRead = 0x18, QueueConfig = 0x1C, QueueSize = 0x20,
            Protection = 0x24, Config = 0x28, Lock = 0x2C,
            RegionConfig = 0x3C,
            AxiLimit0 = 0x40, AxiLimit1 = 0x44, AxiLimit2 = 0x48, AxiLimit3 = 0x4C,
            BasePointer0 = 0x80, BasePointer1 = 0x84, BasePointer2 = 0x88, BasePointer3 = 0x8C,
            BasePointer4 = 0x90, BasePointer5 = 0x94, BasePointer6 = 0x98, BasePointer7 = 0x9C,
            BasePointer8 = 0xA0, BasePointer9 = 0xA4, BasePointer10 = 0xA8, BasePointer11 = 0xAC,
            BasePointer12 = 0xB0, BasePointer13 = 0xB4, BasePointer14 = 0xB8, BasePointer15 = 0xBC,
            PeripheralId4 = 0xFD0, PeripheralId5 = 0xFD4, PeripheralId6 = 0xFD8, PeripheralId7 = 0xFDC,
            PeripheralId0 = 0xFE0, PeripheralId1 = 0xFE4, PeripheralId2 = 0xFE8, PeripheralId3 = 0xFEC,
            ComponentId0 = 0xFF0, ComponentId1 = 0xFF4, ComponentId2 = 0xFF8, ComponentId3 = 0xFFC
        }

        /// <summary>
        /// CMD0 opcodes: values below 0x100 are operations and the rest are parameter setters,
        /// matching the split in ExecuteCommandStream.
        /// </summary>
        private enum CommandOpcode : ushort
        {
            OpStop = 0,
            OpIrq = 1,
            OpConv = 2,
            OpDepthwise = 3,
            OpPool = 5,
            OpElementwise = 6,
            OpDmaStart = 0x10,
            OpDmaWait = 0x11,
            OpKernelWait = 0x12,
            OpPmuMask = 0x13,
            SetIfmPadTop = 0x100,
            SetIfmPadLeft = 0x101,
            SetIfmPadRight = 0x102,
            SetIfmPadBottom = 0x103,
            SetIfmDepthM1 = 0x104,
            SetIfmPrecision = 0x105,
            SetIfmUpscale = 0x107,
            SetIfmZeroPoint = 0x109,
            SetIfmWidth0M1 = 0x10A,
            SetIfmHeight0M1 = 0x10B,
            SetIfmHeight1M1 = 0x10C,
            SetIfmIbEnd = 0x10D,
            SetIfmRegion = 0x10F,
            SetOfmWidthM1 = 0x111,
            SetOfmHeightM1 = 0x112,
            SetOfmDepthM1 = 0x113,
            SetOfmPrecision = 0x114,
            SetOfmBlkWidthM1 = 0x115,
            SetOfmBlkHeightM1 = 0x116,
            SetOfmBlkDepthM1 = 0x117,
            SetOfmZeroPoint = 0x118,
            SetOfmWidth0M1 = 0x11A,
            SetOfmHeight0M1 = 0x11B,
            SetOfmHeight1M1 = 0x11C,
            SetOfmRegion = 0x11F,
            SetKernelWidthM1 = 0x120,
            SetKernelHeightM1 = 0x121,
            SetKernelStride = 0x122,
            SetParallelMode = 0x123,
            SetAccFormat = 0x124,
            SetActivation = 0x125,
            SetActivationMin = 0x126,
            SetActivationMax = 0x127,
            SetWeightRegion = 0x128,
            SetScaleRegion = 0x129,
            SetAbStart = 0x12D,
            SetBlockdep = 0x12F,
            SetDma0SrcRegion = 0x130,
            SetDma0DstRegion = 0x131,
            SetIfm2Broadcast = 0x180,
            SetIfm2Scalar = 0x181,
            SetIfm2Precision = 0x185,
            SetIfm2ZeroPoint = 0x189,
            SetIfm2Width0M1 = 0x18A,
            SetIfm2Height0M1 = 0x18B,
            SetIfm2Height1M1 = 0x18C,
            SetIfm2IbStart = 0x18D,
            SetIfm2Region = 0x18F
        }

        /// <summary>
        /// CMD1 opcodes, each carrying a 32-bit payload word.
        /// </summary>
        private enum PayloadCommandOpcode : ushort
        {
            SetIfmBase0 = 0x0,
            SetIfmBase1 = 0x1,
            SetIfmBase2 = 0x2,
            SetIfmBase3 = 0x3,
            SetIfmStrideX = 0x4,
            SetIfmStrideY = 0x5,
            SetIfmStrideC = 0x6,
            SetOfmBase0 = 0x10,
            SetOfmBase1 = 0x11,
            SetOfmBase2 = 0x12,
            SetOfmBase3 = 0x13,
            SetOfmStrideX = 0x14,
            SetOfmStrideY = 0x15,
            SetOfmStrideC = 0x16,
            SetWeightBase = 0x20,
            SetWeightLength = 0x21,
            SetScaleBase = 0x22,
            SetScaleLength = 0x23,
            SetOfmScale = 0x24,
            SetOpaScale = 0x25,
            SetOpbScale = 0x26,
            SetDma0Src = 0x30,
            SetDma0Dst = 0x31,
            SetDma0Len = 0x32,
            SetDma0Skip0 = 0x33,
            SetDma0Skip1 = 0x34,
            SetIfm2Base0 = 0x80,
            SetIfm2Base1 = 0x81,
            SetIfm2Base2 = 0x82,
            SetIfm2Base3 = 0x83,
            SetIfm2StrideX = 0x84,
            SetIfm2StrideY = 0x85,
            SetIfm2StrideC = 0x86,
            SetWeight1Base = 0x90,
            SetWeight1Length = 0x91,
            SetScale1Base = 0x92,
            SetScale1Length = 0x93
        }

        /// <summary>
        /// Prepared once per operation by TryPrepareActivation and applied to every output element
        /// by ActivationStage.
        /// </summary>
        private struct FusedActivation
        {
            public ActivationKind Function;
            public int InputByteLength;
            public bool InputSigned;
            public long OutputZeroPoint;
            public long ClipMinimum, ClipMaximum, OutputMinimum, OutputMaximum;
            public long LookupMinimum, LookupMaximum;
            public int TableOffset, EntryByteLength, EntryCount;
            public bool SignedEntries;
            public bool PreserveInterpolation;
        }

        /// <summary>
        /// The declaration order is the elementwise command parameter: Mul = 0 through Shl = 9.
        /// </summary>
        private enum ElementwiseMode
        {
            Mul, Add, Sub, Min, Max, LeakyRelu, Abs, Clz, Shr, Shl,
        }

        private enum ActivationKind
        {
            None, Tanh, Sigmoid, Lut, Reserved,
        }

        private enum PoolMode
        {
            Max, Average, ReduceSum,
        }

        /// <summary>
        /// None passes through, Normal multiplies and shifts, AveragePool divides by the tap count,
        /// and ShiftOnly shifts without multiplying.
        /// </summary>
        private enum RescaleMode
        {
            None, Normal, AveragePool, ShiftOnly,
        }

        private enum SecurityLevel
        {
            Secure = 0,
            NonSecure = 1,
        }

        private enum PrivilegeLevel
        {
            User = 0,
            Privileged = 1,
        }

        /// <summary>
        /// Up to four tiles in a 2x2 grid. Tile 1 holds columns at or past Width0. Tile 2 holds
        /// rows at or past Height0 below tile 0, and tile 3 holds rows at or past Height1 below
        /// tile 1.
        /// </summary>
        private sealed class FeatureMapTiles
        {
            public ARM_EthosCommon.FeatureMap Map;
            public long Width, Height, Depth;
            public long Width0, Height0, Height1;      // RANGE0 and RANGE1
            public readonly ulong[] Addresses = new ulong[4];
            public readonly long[] BufferOffsets = new long[4];
            public readonly byte[][] Buffers = new byte[4][];

            /// <summary>
            /// For example, with Width0 6, Height0 5 and Height1 3, (row 4, column 7) becomes tile
            /// 3 at (1, 1), because column 7 ≥ 6 selects Height1.
            /// </summary>
            public (int Tile, long Row, long Column) GetTileCoordinates(long row, long column)
            {
                var tile = 0;
                var height = Height0;
                if(column >= Width0)
                {
                    column -= Width0;
                    tile = 1;
                    height = Height1;
                }
                if(row >= height)
                {
                    row -= height;
                    tile += 2;
                }
                return (tile, row, column);
            }
        }

        #endregion
    }
}
