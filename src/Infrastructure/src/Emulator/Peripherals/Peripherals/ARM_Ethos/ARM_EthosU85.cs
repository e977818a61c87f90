/*
 * Models an NPU as a register block whose run bit makes it fetch a command stream from system
 * memory and interpret it inside that register write. ExecuteCommandStream decodes one- and
 * two-word commands: register-setting commands fill a CommandRegisterState shadow, branches move
 * the read offset, and OpElementwise is the only operation actually computed. An elementwise run
 * validates the shadow, then for each output element reads operands over the bus, scales and
 * combines them, rescales, applies the activation and writes the result. Status flags, QREAD and
 * the interrupt line are register fields shared with the register callbacks, and errors stop the
 * run with sticky flags that only a reset clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.DMA;
using Pelvito.Renode.Utilities;
using static Pelvito.Renode.Peripherals.ARM_Ethos.ARM_EthosCommon;
namespace Pelvito.Renode.Peripherals.ARM_Ethos
{
    /// <summary>
    /// Register window plus command-stream interpreter; a whole run executes during the bus write
    /// that sets the run bit, so it has finished by the time that write returns.
    /// </summary>
    public class ARM_EthosU85 : BasicDoubleWordPeripheral, IKnownSize
    {
        /// <summary>
        /// macsPerCycle must be one of the five keys of Configs, otherwise construction throws; the
        /// chosen row supplies the read-only Config register fields.
        /// </summary>
        public ARM_EthosU85(IMachine machine, int macsPerCycle = 256) : base(machine)
        {
            if(!Configs.TryGetValue(macsPerCycle, out var config))
            {
                throw new ConstructionException("Ethos-U85 supports 128, 256, 512, 1024, or 2048 MACs per cycle");
            }
            
            this.config = config;
            this.macsPerCycle = macsPerCycle;
            IRQ = new GPIO();
            dmaEngine = new DmaEngine(machine.GetSystemBus(this));
            // Registers must exist before Reset runs, because Reset reaches UpdateInterrupts,
            // which reads the irqRaised field that DefineRegisters creates.
            DefineRegisters();
            Reset();
        }
        
        /// <summary>
        /// Returns register fields to their defaults through the base class, then replaces the
        /// shadow object, so every command-stream parameter starts from zero again.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            commandRegisters = new CommandRegisterState();
            // irqRaised is back at its default of false here, so this lowers the interrupt line if
            // a run had left it raised.
            UpdateInterrupts();
            // A reset also forgets any stop position, so the next run starts at offset zero.
            resumeAfterStop = false;
        }
        
        /// <summary>
        /// Size of the mapped window; every register offset in the Registers enum lies below
        /// 0x1000.
        /// </summary>
        public long Size => 0x2000;
        /// <summary>
        /// Interrupt output; it is set only through UpdateInterrupts, which copies the irq_raised
        /// status flag.
        /// </summary>
        public GPIO IRQ { get; }
        
        /// <summary>
        /// Runs on any write to the Reset register: a full Reset after which the pending privilege
        /// and security levels survive and also become the active levels in the read-only
        /// Protection register.
        /// </summary>
        private void SoftReset()
        {
            // The pending levels are captured first because Reset returns them to their defaults.
            var pendingPrivilege = pendingPrivilegeLevel.Value;
            var pendingSecurity = pendingSecurityLevel.Value;
            Reset();
            pendingPrivilegeLevel.Value = pendingPrivilege;
            pendingSecurityLevel.Value = pendingSecurity;
            activePrivilegeLevel.Value = pendingPrivilege;
            activeSecurityLevel.Value = pendingSecurity;
        }
        
        /// <summary>
        /// Called after writes to QBASE or QSIZE. While idle, a changed queue makes the previous
        /// end-of-stream flag and any stop position meaningless, so both are cleared and the next
        /// run starts at offset zero; while running nothing is changed.
        /// </summary>
        private void QueueUpdated()
        {
            if(!isRunning.Value)
            {
                commandEndReached.Value = false;
                resumeAfterStop = false;
            }
        }
        
        /// <summary>
        /// Copies irq_raised to the output pin; every place in this class that changes that flag
        /// calls this afterwards, which keeps the pin and the flag equal.
        /// </summary>
        private void UpdateInterrupts()
        {
            IRQ.Set(irqRaised.Value);
        }
        
        /// <summary>
        /// 40-bit queue base built from QBASE[31:0] and the 8-bit upper field; for example low
        /// 0x20000000 with high 0x01 gives 0x120000000.
        /// </summary>
        private ulong QueueBaseAddress => queueBase0.Value | (queueBase1.Value << 32);
        
        /// <summary>
        /// Builds a 40-bit unsigned value from a CMD1 command: the low 8 bits of the parameter
        /// become bits 32..39 above the 32-bit payload, and higher parameter bits are dropped.
        /// Parameter 0x312 with payload 0x34567890 gives 0x1234567890.
        /// </summary>
        private static ulong Extend40(ushort parameter, uint payload)
        {
            return ((ulong)(parameter & 0xFF) << 32) | payload;
        }
        
        /// <summary>
        /// Same 40-bit value with bit 39 taken as the sign, used for strides that may step
        /// backwards; parameter 0xFF with payload 0xFFFFFFF0 gives -16.
        /// </summary>
        private static long SignExtend40(ushort parameter, uint payload)
        {
            return (long)BitHelper.SignExtend(Extend40(parameter, payload), 40);
        }
        
        /// <summary>
        /// Applies a CMD0 register-setting command by copying its 16-bit parameter unchanged into
        /// the matching shadow field. An opcode without a case returns false with nothing written
        /// or logged, so the caller can report the parse error.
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
                case CommandOpcode.SetIfmBroadcast: commandRegisters.IfmBroadcast = parameter; break;
                case CommandOpcode.SetIfmZeroPoint: commandRegisters.IfmZeroPoint = parameter; break;
                case CommandOpcode.SetIfmWidth0M1: commandRegisters.IfmWidth0M1 = parameter; break;
                case CommandOpcode.SetIfmHeight0M1: commandRegisters.IfmHeight0M1 = parameter; break;
                case CommandOpcode.SetIfmHeight1M1: commandRegisters.IfmHeight1M1 = parameter; break;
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
                case CommandOpcode.SetAccFormat: commandRegisters.AccFormat = parameter; break;
                case CommandOpcode.SetActivation: commandRegisters.Activation = parameter; break;
                case CommandOpcode.SetActivationMin: commandRegisters.ActivationMin = parameter; break;
                case CommandOpcode.SetActivationMax: commandRegisters.ActivationMax = parameter; break;
                case CommandOpcode.SetWeightRegion: commandRegisters.WeightRegion = parameter; break;
                case CommandOpcode.SetScaleRegion: commandRegisters.ScaleRegion = parameter; break;
                case CommandOpcode.SetResizeXScaleNM1: commandRegisters.ResizeXScaleNM1 = parameter; break;
                case CommandOpcode.SetResizeYScaleNM1: commandRegisters.ResizeYScaleNM1 = parameter; break;
                case CommandOpcode.SetResizeXOffset: commandRegisters.ResizeXOffset = parameter; break;
                case CommandOpcode.SetResizeYOffset: commandRegisters.ResizeYOffset = parameter; break;
                case CommandOpcode.SetWeightFormat: commandRegisters.WeightFormat = parameter; break;
                case CommandOpcode.SetBlockdep: commandRegisters.Blockdep = parameter; break;
                case CommandOpcode.SetDma0SrcRegion: commandRegisters.Dma0SrcRegion = parameter; break;
                case CommandOpcode.SetDma0DstRegion: commandRegisters.Dma0DstRegion = parameter; break;
                case CommandOpcode.SetDma0Size0: commandRegisters.Dma0Size0 = parameter; break;
                case CommandOpcode.SetDma0Size1: commandRegisters.Dma0Size1 = parameter; break;
                case CommandOpcode.SetDma0IdxRegion: commandRegisters.Dma0IdxRegion = parameter; break;
                case CommandOpcode.SetIfm2Broadcast: commandRegisters.Ifm2Broadcast = parameter; break;
                case CommandOpcode.SetIfm2Precision: commandRegisters.Ifm2Precision = parameter; break;
                case CommandOpcode.SetIfm2ZeroPoint: commandRegisters.Ifm2ZeroPoint = parameter; break;
                case CommandOpcode.SetIfm2Width0M1: commandRegisters.Ifm2Width0M1 = parameter; break;
                case CommandOpcode.SetIfm2Height0M1: commandRegisters.Ifm2Height0M1 = parameter; break;
                case CommandOpcode.SetIfm2Height1M1: commandRegisters.Ifm2Height1M1 = parameter; break;
                case CommandOpcode.SetIfm2Region: commandRegisters.Ifm2Region = parameter; break;
                default: return false;
            }
            
            this.DebugLog("{0} at +0x{1:X}: parameter 0x{2:X4}", opcode, queueReadOffset.Value, parameter);
            return true;
        }
        
        /// <summary>
        /// Applies a CMD1 command, whose 32-bit payload follows the descriptor. Addresses become
        /// unsigned 40-bit values and strides signed 40-bit values, some lengths and scales are
        /// masked to their widths, and the packed scale and resize commands split their bits across
        /// several fields. OpBranch has no case here and returns false, so the caller dispatches it
        /// first.
        /// </summary>
        private bool SetPayloadRegister(PayloadCommandOpcode opcode, uint payload, ushort parameter)
        {
            switch(opcode)
            {
                case PayloadCommandOpcode.SetIfmBase0: commandRegisters.IfmBase0 = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfmBase1: commandRegisters.IfmBase1 = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfmBase2: commandRegisters.IfmBase2 = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfmBase3: commandRegisters.IfmBase3 = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfmStrideX: commandRegisters.IfmStrideX = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfmStrideY: commandRegisters.IfmStrideY = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfmStrideC: commandRegisters.IfmStrideC = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmBase0: commandRegisters.OfmBase0 = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmBase1: commandRegisters.OfmBase1 = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmBase2: commandRegisters.OfmBase2 = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmBase3: commandRegisters.OfmBase3 = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmStrideX: commandRegisters.OfmStrideX = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmStrideY: commandRegisters.OfmStrideY = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetOfmStrideC: commandRegisters.OfmStrideC = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetWeightBase: commandRegisters.WeightBase = Extend40(parameter, payload); break;
                // Weight lengths keep the full 32-bit payload and ignore the parameter.
                case PayloadCommandOpcode.SetWeightLength: commandRegisters.WeightLength = payload; break;
                case PayloadCommandOpcode.SetScaleBase: commandRegisters.ScaleBase = Extend40(parameter, payload); break;
                // The scale length keeps only the low 20 bits of the payload.
                case PayloadCommandOpcode.SetScaleLength: commandRegisters.ScaleLength = payload & 0xFFFFF; break;
                // The OFM scale packs four fields: a 31-bit multiplier in the payload, and in the
                // parameter a 6-bit shift in bits 0..5, a 5-bit double-round shift in bits 6..10
                // and a 3-bit rounding mode in bits 13..15. Parameter 0x2047 gives shift 7, double
                // round 1 and mode 1.
                case PayloadCommandOpcode.SetOfmScale:
                    commandRegisters.OfmScale = payload & 0x7FFFFFFF;
                    commandRegisters.OfmScaleShift = (byte)(parameter & 0x3F);
                    commandRegisters.OfmScaleDoubleRound = (byte)((parameter >> 6) & 0x1F);
                    commandRegisters.OfmScaleRoundMode = (byte)((parameter >> 13) & 0x7);
                    break;
                // Input scales use the OFM scale layout, except that only bit 13 is kept as the
                // rounding mode, which ScaleInput treats as a choice between two modes.
                case PayloadCommandOpcode.SetIfmScale:
                    commandRegisters.IfmScale = payload & 0x7FFFFFFF;
                    commandRegisters.IfmScaleShift = (byte)(parameter & 0x3F);
                    commandRegisters.IfmScaleDoubleRound = (byte)((parameter >> 6) & 0x1F);
                    commandRegisters.IfmScaleRoundMode = (byte)((parameter >> 13) & 0x1);
                    break;
                case PayloadCommandOpcode.SetIfm2Scale:
                    commandRegisters.Ifm2Scale = payload & 0x7FFFFFFF;
                    commandRegisters.Ifm2ScaleShift = (byte)(parameter & 0x3F);
                    commandRegisters.Ifm2ScaleDoubleRound = (byte)((parameter >> 6) & 0x1F);
                    commandRegisters.Ifm2ScaleRoundMode = (byte)((parameter >> 13) & 0x1);
                    break;
                // The scalar operand is the payload reinterpreted as signed 32-bit, so 0xFFFFFFFF
                // becomes -1.
                case PayloadCommandOpcode.SetOpScalar: commandRegisters.OpScalar = (int)payload; break;
                case PayloadCommandOpcode.SetDma0Src: commandRegisters.Dma0Src = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetDma0Dst: commandRegisters.Dma0Dst = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetDma0Len: commandRegisters.Dma0Len = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetDma0SrcStride0: commandRegisters.Dma0SrcStride0 = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetDma0SrcStride1: commandRegisters.Dma0SrcStride1 = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetDma0DstStride0: commandRegisters.Dma0DstStride0 = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetDma0DstStride1: commandRegisters.Dma0DstStride1 = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetDma0Idx: commandRegisters.Dma0Idx = Extend40(parameter, payload); break;
                // The index maximum keeps the low 31 bits of the payload.
                case PayloadCommandOpcode.SetDma0IdxMax: commandRegisters.Dma0IdxMax = payload & 0x7FFFFFFF; break;
                case PayloadCommandOpcode.SetDma0IdxSkip1: commandRegisters.Dma0IdxSkip1 = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2Base0: commandRegisters.Ifm2Base0 = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2Base1: commandRegisters.Ifm2Base1 = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2Base2: commandRegisters.Ifm2Base2 = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2Base3: commandRegisters.Ifm2Base3 = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2StrideX: commandRegisters.Ifm2StrideX = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2StrideY: commandRegisters.Ifm2StrideY = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetIfm2StrideC: commandRegisters.Ifm2StrideC = SignExtend40(parameter, payload); break;
                case PayloadCommandOpcode.SetWeight1Base: commandRegisters.Weight1Base = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetWeight1Length: commandRegisters.Weight1Length = payload; break;
                case PayloadCommandOpcode.SetWeight2Base: commandRegisters.Weight2Base = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetWeight2Length: commandRegisters.Weight2Length = payload; break;
                case PayloadCommandOpcode.SetWeight3Base: commandRegisters.Weight3Base = Extend40(parameter, payload); break;
                case PayloadCommandOpcode.SetWeight3Length: commandRegisters.Weight3Length = payload; break;
                // Resize steps are split across both words: parameter bits 0..3 and 4..14 give the
                // one-step and block-step Int fields, payload bits 0..10 and 16..26 the matching
                // Mod fields.
                case PayloadCommandOpcode.SetResizeXStep:
                    commandRegisters.ResizeXOneStepInt = (byte)(parameter & 0xF);
                    commandRegisters.ResizeXBlockStepInt = (ushort)((parameter >> 4) & 0x7FF);
                    commandRegisters.ResizeXOneStepMod = (ushort)(payload & 0x7FF);
                    commandRegisters.ResizeXBlockStepMod = (ushort)((payload >> 16) & 0x7FF);
                    break;
                case PayloadCommandOpcode.SetResizeYStep:
                    commandRegisters.ResizeYOneStepInt = (byte)(parameter & 0xF);
                    commandRegisters.ResizeYBlockStepInt = (ushort)((parameter >> 4) & 0x7FF);
                    commandRegisters.ResizeYOneStepMod = (ushort)(payload & 0x7FF);
                    commandRegisters.ResizeYBlockStepMod = (ushort)((payload >> 16) & 0x7FF);
                    break;
                default: return false;
            }
            
            this.DebugLog("{0} at +0x{1:X}: parameter 0x{2:X4}, payload 0x{3:X8}", opcode, queueReadOffset.Value, parameter, payload);
            return true;
        }
        
        /// <summary>
        /// Interprets the queue from QBASE up to QSIZE bytes. Every path past the two refusals at
        /// the top ends in StopAndRaiseIrq, directly or through ParseError or ExecuteBranch, so
        /// isRunning is false and the interrupt is raised when this returns; the refusals change no
        /// state.
        /// </summary>
        private void ExecuteCommandStream()
        {
            // A submission while a run is marked active is ignored with a warning instead of
            // restarting the stream.
            if(isRunning.Value)
            {
                this.WarningLog("Ignoring command submission while running");
                return;
            }
            
            // The error flags are read-only to software, so once the interpreter sets one, every
            // later submission is refused until a reset clears it.
            if(commandParseError.Value || busStatus.Value || branchFault.Value)
            {
                this.WarningLog("Ignoring command submission while the NPU is in an error state");
                return;
            }
            // After an OpStop the read offset already points past the stop command, so a resumed
            // run continues there; otherwise the stream restarts at offset zero.
            if(!resumeAfterStop)
            {
                queueReadOffset.Value = 0;
            }
            // The resume request is used up here, so the next run restarts from zero unless
            // another OpStop sets it again.
            resumeAfterStop = false;
            // isRunning is set before the base and size checks so the ParseError calls below,
            // which clear it, end in a consistent idle state.
            isRunning.Value = true;
            // QBASE must be word aligned because every command is read in 32-bit words.
            if((QueueBaseAddress & 3) != 0)
            {
                ParseError("QBASE is not four-byte aligned");
                return;
            }
            // QSIZE must be a multiple of four and at most 16 MiB; a QSIZE of zero passes, the
            // loop then decodes nothing and the run ends at once with cmd_end_reached set.
            if(queueSize.Value > MaximumCommandBytes || (queueSize.Value & 3) != 0)
            {
                this.WarningLog("QSIZE 0x{0:X} is outside the TRM range", queueSize.Value);
                ParseError("Invalid QSIZE");
                return;
            }
            // The whole stream is read in one bus access and decoded from this copy, so memory
            // written by operations during the run, even inside the queue area, does not change
            // the commands seen in the same run.
            var commandStream = sysbus.ReadBytes(QueueBaseAddress, (int)queueSize.Value);
            // Length of the command decoded on the previous iteration, added to the offset at the
            // top of the next one; starting at zero makes the first command decode at the starting
            // offset, and a taken branch resets it to zero so its target decodes unchanged.
            uint activeCommandBytes = 0;
            // Counts decoded commands so a stream that branches back on itself forever is stopped.
            ulong executedCommands = 0;
            while(queueReadOffset.Value < (ulong)commandStream.Length)
            {
                // The count includes set commands and taken branches, so any run that decodes more
                // than ten million commands ends with a parse error.
                if(++executedCommands > MaximumExecutedCommands)
                {
                    ParseError("Command limit exceeded, possibly an endless branch loop");
                    return;
                }
                queueReadOffset.Value += activeCommandBytes;
                // Landing exactly on the end completes the stream normally; word-multiple sizes
                // and offsets plus the CMD1 fit check keep the offset from stepping past it.
                if(queueReadOffset.Value == (ulong)commandStream.Length)
                {
                    break;
                }
                // Each command starts with a 32-bit descriptor: opcode in bits 0..9, encoding in
                // bits 10..15 and a 16-bit parameter in bits 16..31.
                var descriptor = BitConverter.ToUInt32(commandStream.AsSpan((int)queueReadOffset.Value, 4));
                var encoding = BitHelper.GetValue(descriptor, 10, 6);
                // Only encodings 0 (CMD0, one word) and 16 (CMD1, descriptor plus payload word)
                // are valid. Descriptor 0x00010105 decodes as a CMD0 with opcode 0x105 and
                // parameter 1, which sets the IFM precision; 0x00004000 decodes as a CMD1 with
                // opcode 0, which sets IFM base 0 from the next word.
                if(encoding != Cmd0Encoding && encoding != Cmd1Encoding)
                {
                    ParseError($"Invalid command encoding: 0x{encoding:X}");
                    return;
                }
                var cmd0 = encoding == Cmd0Encoding;
                var commandBytes = (uint)(cmd0 ? 4 : 8);
                // Only a CMD1 can fail this check, since QSIZE and the offset are word multiples
                // and a CMD0 always fits.
                if(queueReadOffset.Value + commandBytes > (ulong)commandStream.Length)
                {
                    ParseError("Truncated CMD1 payload");
                    return;
                }
                // Recorded now so the next iteration advances past this command; a taken branch
                // overrides it.
                activeCommandBytes = commandBytes;
                var commandValue = BitHelper.GetValue(descriptor, 0, 10);
                var parameter = (ushort)BitHelper.GetValue(descriptor, 16, 16);
                
                if(cmd0)
                {
                    this.NoisyLog("U85 CMD0 at +0x{0:X}: opcode=0x{1:X}, parameter=0x{2:X}", queueReadOffset.Value, commandValue, parameter);
                    // CMD0 opcodes from 0x100 upward set registers and those below start
                    // operations, matching the split in CommandOpcode.
                    if(commandValue >= 0x100)
                    {
                        if(SetRegister((CommandOpcode)commandValue, parameter))
                        {
                            continue;
                        }
                        ParseError($"Unknown CMD0 SET opcode +0x{commandValue:X}");
                        return;
                    }
                    switch((CommandOpcode)commandValue)
                    {
                        // Waits and the PMU mask are accepted as no-ops; each operation this
                        // interpreter runs has completed before the next command is decoded.
                        case CommandOpcode.OpDmaWait:
                            continue;
                        case CommandOpcode.OpKernelWait:
                            continue;
                        case CommandOpcode.OpPmuMask:
                            continue;
                        case CommandOpcode.OpStop:
                            // The offset is moved past the stop itself because the top-of-loop
                            // advance will not run again; a resumed run then starts with the next
                            // command.
                            queueReadOffset.Value += commandBytes;
                            // cmd_end_reached is set only when the stop was the last command of
                            // the queue.
                            commandEndReached.Value = queueReadOffset.Value == (ulong)commandStream.Length;
                            resumeAfterStop = true;
                            // The stop parameter is merged into the IRQ history as the interrupt
                            // mask.
                            StopAndRaiseIrq(parameter);
                            return;
                        case CommandOpcode.OpIrq:
                            // OpIrq raises the interrupt and records its parameter in the history
                            // but keeps executing, unlike OpStop.
                            irqHistoryMask.Value |= parameter;
                            irqRaised.Value = true;
                            UpdateInterrupts();
                            continue;
                        case CommandOpcode.OpElementwise:
                            // ExecuteElementwise logs its own reason; the failure then becomes a
                            // parse error that halts the stream, and output elements written
                            // before it stay in memory.
                            if(!ExecuteElementwise(parameter))
                            {
                                ParseError("Elementwise operation failed");
                                return;
                            }
                            continue;
                        case CommandOpcode.OpConv:
                        case CommandOpcode.OpDepthwise:
                        case CommandOpcode.OpPool:
                        case CommandOpcode.OpResize:
                        case CommandOpcode.OpDmaStart:
                            // Known operations with no model here end the run as a parse error
                            // instead of being skipped.
                            ParseError($"opcode +0x{commandValue:X} is not implemented");
                            return;
                        default:
                            ParseError($"Unknown CMD0 opcode +0x{commandValue:X}");
                            return;
                    }
                }
                
                // The payload word follows the descriptor; the fit check above guarantees both
                // words lie inside the copied stream.
                var payload = BitConverter.ToUInt32(commandStream.AsSpan((int)queueReadOffset.Value + 4, 4));
                this.NoisyLog("U85 CMD1 at +0x{0:X}: opcode=0x{1:X}, parameter=0x{2:X}, payload=0x{3:X8}",
                    queueReadOffset.Value, commandValue, parameter, payload);
                // OpBranch shares the CMD1 encoding but is handled here, before
                // SetPayloadRegister, which has no case for it.
                if((PayloadCommandOpcode)commandValue == PayloadCommandOpcode.OpBranch)
                {
                    // A false return means ExecuteBranch has already stopped the run with a parse
                    // error or a branch fault.
                    if(!ExecuteBranch(parameter, payload, out var branched))
                    {
                        return;
                    }
                    // A taken branch has already set the offset to its target, so zeroing the
                    // pending length makes the next iteration decode the target: a branch at 0x20
                    // to 0x08 decodes 0x08 next. An untaken branch keeps the normal 8-byte
                    // advance.
                    if(branched)
                    {
                        activeCommandBytes = 0;
                    }
                    continue;
                }
                if(!SetPayloadRegister((PayloadCommandOpcode)commandValue, payload, parameter))
                {
                    ParseError($"Unknown CMD1 opcode +0x{commandValue:X}");
                    return;
                }
            }
            
            // Running off the end of the queue completes the run; the IRQ history is left
            // unchanged because the mask is zero.
            commandEndReached.Value = true;
            StopAndRaiseIrq();
        }
        
        /// <summary>
        /// Evaluates an OpBranch whose payload is a byte offset inside the queue and whose
        /// parameter bit 0 makes it conditional on result_flag. Returns false after stopping the
        /// run; when true, taken reports whether the read offset moved.
        /// </summary>
        private bool ExecuteBranch(ushort parameter, uint branchTarget, out bool taken)
        {
            taken = false;
            var conditional = (parameter & 1) != 0;
            // A misaligned target is a parse error, while an aligned target out of range sets the
            // separate branch_fault flag.
            if((branchTarget & 3) != 0)
            {
                ParseError($"Branch target 0x{branchTarget:X} is not four-byte aligned");
                return false;
            }
            // Targets are offsets from QBASE, so anything at or past QSIZE is outside the queue;
            // with QSIZE 0x100 the last valid target is 0xFC.
            if(branchTarget >= queueSize.Value)
            {
                branchFault.Value = true;
                this.ErrorLog("U85 branch fault at +0x{0:X}: target 0x{1:X} is not below QSIZE 0x{2:X}", queueReadOffset.Value, branchTarget, queueSize.Value);
                StopAndRaiseIrq();
                return false;
            }
            // The condition is result_flag, which WriteFeatureMapValue sets from bit 0 of a
            // single-element elementwise result.
            if(!conditional || conditionResultFlag.Value)
            {
                queueReadOffset.Value = branchTarget;
                taken = true;
            }
            return true;
        }
        
        /// <summary>
        /// Common end of a run: clears the running state, ORs the mask into the IRQ history and
        /// raises the interrupt, which stays raised until software writes clear_irq or a reset
        /// occurs.
        /// </summary>
        private void StopAndRaiseIrq(ushort irqMask = 0)
        {
            isRunning.Value = false;
            irqHistoryMask.Value |= irqMask;
            irqRaised.Value = true;
            UpdateInterrupts();
        }
        
        /// <summary>
        /// Marks the stream as malformed and ends the run; the flag stays set and blocks later
        /// submissions, and the log gives the offset of the failing command.
        /// </summary>
        private void ParseError(string reason)
        {
            commandParseError.Value = true;
            this.ErrorLog("U85 command parse error at +0x{0:X}: {1}", queueReadOffset.Value, reason);
            StopAndRaiseIrq();
        }
        
        /// <summary>
        /// Maps an output coordinate to an operand coordinate: if the broadcast mode has this axis
        /// bit (1 height, 2 width, 4 channel) the coordinate collapses to 0, otherwise it passes
        /// through. With mode 5, output element (row 3, column 2, channel 7) reads operand element
        /// (0, 2, 0).
        /// </summary>
        private static long BroadcastIndex(int broadcast, long value, int axis)
        {
            return (broadcast & axis) == 0 ? value : 0;
        }
        
        /// <summary>
        /// False only for the three shift modes, which bypass output rescaling; every other mode
        /// must have global output scaling enabled.
        /// </summary>
        private static bool ElementwiseUsesOutputScale(ElementwiseMode mode)
        {
            return mode != ElementwiseMode.Shr
                && mode != ElementwiseMode.Shl
                && mode != ElementwiseMode.Lsr;
        }
        
        /// <summary>
        /// Runs one elementwise operation over the OFM stripe with the current shadow registers.
        /// All validation happens before memory is touched; then, in row, column, channel order,
        /// each element's operands are fetched, combined, wrapped to 32 bits unless a 64-bit
        /// product is kept, rescaled, activated and written. The first failure returns false,
        /// leaving earlier elements already written.
        /// </summary>
        private bool ExecuteElementwise(ushort parameter)
        {
            if(!TryDecodeElementwiseMode(parameter, out var mode))
            {
                this.ErrorLog("Unsupported elementwise mode: {0}", parameter);
                return false;
            }
            // Unary modes use only IFM; IFM2 is neither validated nor read for them.
            var isUnary = mode == ElementwiseMode.LeakyRelu
                || mode == ElementwiseMode.Abs
                || mode == ElementwiseMode.Clz
                || mode == ElementwiseMode.Not;
            // Only the low four bits select the broadcast mode; values above 8 (Scalar) are
            // reserved, and IFM2's mode is checked only when a second operand exists.
            var ifmBroadcast = commandRegisters.IfmBroadcast & 0xF;
            var ifm2Broadcast = commandRegisters.Ifm2Broadcast & 0xF;
            if(ifmBroadcast > (int)BroadcastMode.Scalar || (!isUnary && ifm2Broadcast > (int)BroadcastMode.Scalar))
            {
                this.ErrorLog("Reserved elementwise broadcast mode: IFM=0x{0:X}, IFM2=0x{1:X}",
                    commandRegisters.IfmBroadcast, commandRegisters.Ifm2Broadcast);
                return false;
            }
            var ifmScalar = ifmBroadcast == (int)BroadcastMode.Scalar;
            var ifm2Scalar = ifm2Broadcast == (int)BroadcastMode.Scalar;
            // A binary operation may take at most one operand from OpScalar.
            if(!isUnary && ifmScalar && ifm2Scalar)
            {
                this.ErrorLog("Both elementwise inputs cannot use scalar broadcast");
                return false;
            }
            // True when no IFM2 tensor is read, which skips IFM2 zero-point validation.
            bool noIfm2FeatureMap = isUnary || ifm2Scalar;
            if(!TryGetIfmUpscale(out var ifmUpscale))
            {
                return false;
            }
            if(ifmUpscale != IfmUpscaleMode.None)
            {
                this.ErrorLog("Elementwise operations do not support IFM upscale");
                return false;
            }
            if(!ValidateElementwiseConfiguration(mode, isUnary, ifmScalar, ifm2Scalar))
            {
                return false;
            }
            if(!TryPrepareActivation(out var activation))
            {
                return false;
            }

            // The loop bounds come from the OFM stripe size registers; tile sizes matter only for
            // address lookup.
            var (outputWidth, outputHeight, outputDepth) = GetOfmStripeDimensions();
            // The IFM precision sets operand width and signedness for both inputs; for binary
            // modes ValidateElementwiseConfiguration has already made IFM2 match it.
            var (ifmSigned, ifmByteLength) = DecodeActivationType(commandRegisters.IfmPrecision, false, true);
            // Scalar operands bypass the zero point, so their zero points are not checked.
            if(!ifmScalar && !ValidateZeroPoint(FeatureMap.Ifm, ifmByteLength, ifmSigned)
                || !noIfm2FeatureMap && !ValidateZeroPoint(FeatureMap.Ifm2, ifmByteLength, ifmSigned)
                || !ValidateOutputZeroPoint(FeatureMap.Ofm, activation))
            {
                return false;
            }
            // Unsigned 16-bit multiply needs both zero points at 32768, which maps stored values
            // 0..65535 onto -32768..32767 after subtraction.
            if(mode == ElementwiseMode.Mul && ifmByteLength == 2 && !ifmSigned
                && (GetZeroPoint(FeatureMap.Ifm) != 32768 || GetZeroPoint(FeatureMap.Ifm2) != 32768))
            {
                this.ErrorLog("Unsigned 16-bit multiply requires input zero points of 32768");
                return false;
            }
            if(!ValidateElementwiseRounding(mode, isUnary, ifmByteLength, ifmSigned))
            {
                return false;
            }

            // Read once; it is used only for operands whose broadcast mode is Scalar.
            var scalar = commandRegisters.OpScalar;
            this.DebugLog(
                "Elementwise {0}: output={1}x{2}x{3}, precision={4}/{5}, ifm broadcast=0x{6:X}, ifm2 broadcast=0x{7:X}, scalar={8}, activation=0x{9:X}",
                mode, outputWidth, outputHeight, outputDepth, commandRegisters.IfmPrecision, commandRegisters.OfmPrecision,
                ifmBroadcast, ifm2Broadcast, scalar, commandRegisters.Activation);
            // Each element is read and written with separate bus accesses, so a binary operation
            // costs up to three transfers per output element.
            for(var row = 0L; row < outputHeight; row++)
            {
                for(var column = 0L; column < outputWidth; column++)
                {
                    for(var channel = 0L; channel < outputDepth; channel++)
                    {
                        if(!TryGetElementwiseOperand(FeatureMap.Ifm, ifmBroadcast, row, column, channel,
                            scalar, out var ifmValue))
                        {
                            return false;
                        }
                        // Stays 0 for unary modes; their cases never use it.
                        var ifm2Value = 0L;
                        if(!isUnary && !TryGetElementwiseOperand(FeatureMap.Ifm2, ifm2Broadcast, row, column,
                            channel, scalar, out ifm2Value))
                        {
                            return false;
                        }
                        
                        // Global by default: the result is multiplied by the OFM scale and
                        // shifted; shift modes switch to None and wide multiplies to ShiftOnly.
                        var rescale = RescaleMode.Global;
                        long result;
                        switch(mode)
                        {
                            // Multiply uses the zero-point-adjusted operands without input
                            // scaling. For 8- and 16-bit inputs the product is later wrapped to 32
                            // bits and fully rescaled; for 32-bit inputs it stays 64-bit and is
                            // only shifted, so 100000 * 100000 = 10^10 reaches TryRescale intact.
                            case ElementwiseMode.Mul:
                                result = ifmValue * ifm2Value;
                                if(ifmByteLength != 1 && ifmByteLength != 2)
                                {
                                    rescale = RescaleMode.ShiftOnly;
                                }
                                break;
                            // Add, Sub, Min and Max combine the inputs after each has passed
                            // through its own input scale.
                            case ElementwiseMode.Add:
                                result = ScaleInput(FeatureMap.Ifm, ifmValue) + ScaleInput(FeatureMap.Ifm2, ifm2Value);
                                break;
                            case ElementwiseMode.Sub:
                                result = ScaleInput(FeatureMap.Ifm, ifmValue) - ScaleInput(FeatureMap.Ifm2, ifm2Value);
                                break;
                            case ElementwiseMode.Min:
                                result = Math.Min(ScaleInput(FeatureMap.Ifm, ifmValue), ScaleInput(FeatureMap.Ifm2, ifm2Value));
                                break;
                            case ElementwiseMode.Max:
                                result = Math.Max(ScaleInput(FeatureMap.Ifm, ifmValue), ScaleInput(FeatureMap.Ifm2, ifm2Value));
                                break;
                            case ElementwiseMode.LeakyRelu:
                                // Non-negative inputs use the IFM scale and negative inputs the
                                // IFM2 scale registers, so IFM2's scale acts as the slope; no IFM2
                                // tensor is read.
                                result = ifmValue >= 0 ? ScaleInput(FeatureMap.Ifm, ifmValue) : ScaleInput(FeatureMap.Ifm2, ifmValue);
                                break;
                            case ElementwiseMode.Abs:
                                var absoluteInput = ScaleInput(FeatureMap.Ifm, ifmValue);
                                // The later 32-bit wrap turns the negation of int.MinValue back
                                // into int.MinValue.
                                result = absoluteInput < 0 ? -absoluteInput : absoluteInput;
                                break;
                            case ElementwiseMode.Clz:
                                // Counts leading zeros of the low 32 bits: 1 gives 31, 0 gives 32
                                // and any negative value gives 0.
                                result = BitOperations.LeadingZeroCount((uint)ScaleInput(FeatureMap.Ifm, ifmValue));
                                break;
                            // Shifts right by the low five bits of the scaled IFM2 value using the
                            // OFM rounding settings, and skips output rescaling.
                            case ElementwiseMode.Shr:
                                result = RoundedShiftRight(ScaleInput(FeatureMap.Ifm, ifmValue),
                                    (int)(ScaleInput(FeatureMap.Ifm2, ifm2Value) & 0x1F), GetOfmRoundingMode(),
                                    commandRegisters.OfmScaleDoubleRound);
                                rescale = RescaleMode.None;
                                break;
                            case ElementwiseMode.Shl:
                                var shiftLeftInput = ScaleInput(FeatureMap.Ifm, ifmValue);
                                var shiftCount = (int)(ScaleInput(FeatureMap.Ifm2, ifm2Value) & 0x1F);
                                // The shift is done in 64 bits and then wrapped back to the IFM
                                // width, so a signed 8-bit 0x40 shifted by 1 becomes -128.
                                result = unchecked(shiftLeftInput << shiftCount);
                                result = ifmByteLength switch
                                {
                                    1 => ifmSigned ? (long)(sbyte)result : (byte)result,
                                    2 => ifmSigned ? (long)(short)result : (ushort)result,
                                    _ => (int)result,
                                };
                                rescale = RescaleMode.None;
                                break;
                            case ElementwiseMode.Lsr:
                                var lsrInput = ScaleInput(FeatureMap.Ifm, ifmValue);
                                // The input is masked to the IFM width first so negative values
                                // shift in zeros: signed 8-bit -1 becomes 0xFF, and shifting by 4
                                // gives 0x0F; 32-bit inputs are reinterpreted as unsigned.
                                if(ifmByteLength == 1)
                                {
                                    lsrInput &= 0xFF;
                                }
                                else if(ifmByteLength == 2)
                                {
                                    lsrInput &= 0xFFFF;
                                }
                                result = unchecked((uint)lsrInput >> (int)(ScaleInput(FeatureMap.Ifm2, ifm2Value) & 0x1F));
                                rescale = RescaleMode.None;
                                break;
                            // Division takes the operands without input scaling, as
                            // ValidateDivisionRegisters required identity scales and zero points;
                            // division by zero and int.MinValue / -1 fail the operation instead of
                            // producing a value.
                            case ElementwiseMode.Div:
                                if(ifm2Value == 0)
                                {
                                    this.ErrorLog("Elementwise divide by zero");
                                    return false;
                                }
                                if(ifmValue == int.MinValue && ifm2Value == -1)
                                {
                                    this.ErrorLog("Elementwise divide overflow");
                                    return false;
                                }
                                // C# integer division truncates toward zero, so -7 / 2 gives -3.
                                result = ifmValue / ifm2Value;
                                break;
                            // Comparisons give -1 (all bits set) for true and 0 for false, before
                            // rescaling and activation.
                            case ElementwiseMode.CmpEq:
                                result = ScaleInput(FeatureMap.Ifm, ifmValue) == ScaleInput(FeatureMap.Ifm2, ifm2Value) ? -1 : 0;
                                break;
                            case ElementwiseMode.CmpNe:
                                result = ScaleInput(FeatureMap.Ifm, ifmValue) != ScaleInput(FeatureMap.Ifm2, ifm2Value) ? -1 : 0;
                                break;
                            case ElementwiseMode.CmpGe:
                                result = ScaleInput(FeatureMap.Ifm, ifmValue) >= ScaleInput(FeatureMap.Ifm2, ifm2Value) ? -1 : 0;
                                break;
                            case ElementwiseMode.CmpGt:
                                result = ScaleInput(FeatureMap.Ifm, ifmValue) > ScaleInput(FeatureMap.Ifm2, ifm2Value) ? -1 : 0;
                                break;
                            // Bitwise modes work on the input-scaled values.
                            case ElementwiseMode.And:
                                result = ScaleInput(FeatureMap.Ifm, ifmValue) & ScaleInput(FeatureMap.Ifm2, ifm2Value);
                                break;
                            case ElementwiseMode.Or:
                                result = ScaleInput(FeatureMap.Ifm, ifmValue) | ScaleInput(FeatureMap.Ifm2, ifm2Value);
                                break;
                            case ElementwiseMode.Xor:
                                result = ScaleInput(FeatureMap.Ifm, ifmValue) ^ ScaleInput(FeatureMap.Ifm2, ifm2Value);
                                break;
                            case ElementwiseMode.Not:
                                result = ~ScaleInput(FeatureMap.Ifm, ifmValue);
                                break;
                            case ElementwiseMode.AndNot:
                                result = ScaleInput(FeatureMap.Ifm, ifmValue) & ~ScaleInput(FeatureMap.Ifm2, ifm2Value);
                                break;
                            default:
                                // TryDecodeElementwiseMode admits only the listed modes, so this
                                // default cannot be reached.
                                throw new UnreachableException();
                        }
                        // Every result except the 64-bit multiply wraps to signed 32 bits here,
                        // e.g. 0x100000005 becomes 5.
                        if(rescale != RescaleMode.ShiftOnly)
                        {
                            result = unchecked((int)result);
                        }
                        // Rescaling fails on missing global scaling, a reserved rounding mode or a
                        // 64-bit overflow, and any of these aborts the operation.
                        if(!TryRescale(result, rescale, out var rescaled))
                        {
                            return false;
                        }
                        // Zero point and clamp come after rescaling; WriteFeatureMapValue then
                        // stores the value at the OFM width.
                        rescaled = ActivationStage(rescaled, activation);
                        if(!WriteFeatureMapValue(FeatureMap.Ofm, row, column, channel, rescaled))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// With Scalar broadcast returns OpScalar as-is, without zero-point subtraction; otherwise
        /// reads the tensor at the broadcast-collapsed coordinates.
        /// </summary>
        private bool TryGetElementwiseOperand(FeatureMap map, int broadcast, long row, long column, long channel,
            int scalar, out long value)
        {
            if(broadcast == (int)BroadcastMode.Scalar)
            {
                value = scalar;
                return true;
            }
            return TryGetFeatureMapValue(map, BroadcastIndex(broadcast, row, 1),
                BroadcastIndex(broadcast, column, 2), BroadcastIndex(broadcast, channel, 4), out value);
        }
        
        /// <summary>
        /// Accepts exactly the values that have an ElementwiseMode member and casts them; gaps such
        /// as 12..15 are rejected.
        /// </summary>
        private bool TryDecodeElementwiseMode(ushort parameter, out ElementwiseMode mode)
        {
            switch(parameter)
            {
                case 0: case 1: case 2: case 3: case 4: case 5: case 6: case 7:
                case 8: case 9: case 10: case 11: case 16: case 17: case 18: case 19:
                case 33: case 34: case 35: case 36: case 42:
                    mode = (ElementwiseMode)parameter;
                    return true;
                default:
                    mode = default;
                    return false;
            }
        }
        
        /// <summary>
        /// Input double-round shifts above 30 are rejected only where ScaleInput applies them
        /// (8-bit or signed 16-bit inputs, modes other than Mul and Div), IFM2's only when a second
        /// operand or Leaky ReLU uses it; output double round and rounding mode are checked for
        /// every mode that reaches the OFM rounding logic.
        /// </summary>
        private bool ValidateElementwiseRounding(ElementwiseMode mode, bool isUnary, int ifmByteLength, bool ifmSigned)
        {
            if((mode != ElementwiseMode.Mul && mode != ElementwiseMode.Div
                && (ifmByteLength == 1 || (ifmByteLength == 2 && ifmSigned)))
                && (commandRegisters.IfmScaleDoubleRound > 30
                    || ((!isUnary || mode == ElementwiseMode.LeakyRelu)
                        && commandRegisters.Ifm2ScaleDoubleRound > 30)))
            {
                this.ErrorLog("Invalid input double-round shift");
                return false;
            }
            // Rounding modes above 5 are the reserved values that GetOfmRoundingMode would reject.
            if((ElementwiseUsesOutputScale(mode) || mode == ElementwiseMode.Shr)
                && (commandRegisters.OfmScaleDoubleRound > 30 || commandRegisters.OfmScaleRoundMode > 5))
            {
                this.ErrorLog("Invalid output rounding parameters");
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Checks precision and layout of each tensor the mode touches. A zero byte length is
        /// treated as an invalid precision; IFM may be 1 or 2 bytes or signed 4 bytes, OFM at most
        /// 4 bytes, IFM2 must match IFM exactly for binary modes, and rescaling modes need OFM
        /// precision bit 8 (global scaling).
        /// </summary>
        private bool ValidateElementwiseConfiguration(ElementwiseMode mode, bool isUnary, bool ifmScalar,
            bool ifm2Scalar)
        {
            var (ifmSigned, ifmByteLength) = DecodeActivationType(commandRegisters.IfmPrecision, false, true);
            var (ofmSigned, ofmByteLength) = DecodeActivationType(commandRegisters.OfmPrecision, true, true);
            if(ifmByteLength == 0 || ofmByteLength == 0)
            {
                this.ErrorLog("Invalid elementwise precision: IFM=0x{0:X4}, OFM=0x{1:X4}",
                    commandRegisters.IfmPrecision, commandRegisters.OfmPrecision);
                return false;
            }
            if(ifmByteLength > 4 || (ifmByteLength == 4 && !ifmSigned))
            {
                this.ErrorLog("Unsupported elementwise IFM precision: 0x{0:X4}", commandRegisters.IfmPrecision);
                return false;
            }
            if(ofmByteLength > 4)
            {
                this.ErrorLog("Unsupported elementwise OFM precision: 0x{0:X4}", commandRegisters.OfmPrecision);
                return false;
            }
            if(!isUnary)
            {
                var (ifm2Signed, ifm2ByteLength) = DecodeActivationType(commandRegisters.Ifm2Precision, false, true);
                if(ifm2ByteLength != ifmByteLength || ifm2Signed != ifmSigned)
                {
                    this.ErrorLog("IFM2 precision 0x{0:X4} must match IFM precision 0x{1:X4}",
                        commandRegisters.Ifm2Precision, commandRegisters.IfmPrecision);
                    return false;
                }
            }
            if(!HasValidElementwiseLayout(FeatureMap.Ifm, ifmScalar)
                || !isUnary && !HasValidElementwiseLayout(FeatureMap.Ifm2, ifm2Scalar)
                || !HasValidElementwiseLayout(FeatureMap.Ofm, false))
            {
                return false;
            }
            if(ElementwiseUsesOutputScale(mode) && (commandRegisters.OfmPrecision & 0x100) == 0)
            {
                this.ErrorLog("Elementwise operations require global output scaling");
                return false;
            }
            // Division additionally requires identity scales and zero points.
            if(mode == ElementwiseMode.Div && !ValidateDivisionRegisters())
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Decodes layout fields of a precision register: format in bits 6..7 (above NHCWB16 is
        /// reserved), storage mode in bits 14..15 numbered as TileStorage, and for OFM reverse bits
        /// 9..10 and transpose bits 11..13, which must be zero. Scalar operands need storage
        /// disabled and tensor inputs need storage; an OFM with storage disabled is allowed and is
        /// just not written.
        /// </summary>
        private bool HasValidElementwiseLayout(FeatureMap map, bool scalar)
        {
            var precision = GetPrecision(map);
            if(((precision >> 6) & 0x3) > (int)ActivationFormat.NHCWB16)
            {
                this.ErrorLog("Reserved {0} activation format: 0x{1:X4}", map, precision);
                return false;
            }
            var storageMode = (precision >> 14) & 0x3;
            if(storageMode == (int)TileStorage.Chained)
            {
                this.ErrorLog("Chained {0} storage is not implemented", map);
                return false;
            }
            if(scalar && storageMode != (int)TileStorage.None)
            {
                this.ErrorLog("Scalar {0} requires disabled activation storage", map);
                return false;
            }
            if(map != FeatureMap.Ofm && !scalar && storageMode == (int)TileStorage.None)
            {
                this.ErrorLog("{0} has no activation storage", map);
                return false;
            }
            if(map == FeatureMap.Ofm)
            {
                if(((precision >> 9) & 0x3) != 0)
                {
                    this.ErrorLog("OFM reverse is not supported for elementwise operations");
                    return false;
                }
                if(((precision >> 11) & 0x7) != 0)
                {
                    this.ErrorLog("OFM transpose is not supported for elementwise operations");
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Passes only when all three scales are exactly 1 with shift 0 and all three zero points
        /// are 0, so the operands need no scaling.
        /// </summary>
        private bool ValidateDivisionRegisters()
        {
            if(commandRegisters.IfmScale == 1 && commandRegisters.IfmScaleShift == 0
                && commandRegisters.Ifm2Scale == 1 && commandRegisters.Ifm2ScaleShift == 0
                && commandRegisters.OfmScale == 1 && commandRegisters.OfmScaleShift == 0
                && GetZeroPoint(FeatureMap.Ifm) == 0 && GetZeroPoint(FeatureMap.Ifm2) == 0
                && GetZeroPoint(FeatureMap.Ofm) == 0)
            {
                return true;
            }
            this.ErrorLog("Elementwise divide requires identity scales and zero points");
            return false;
        }
        
        /// <summary>
        /// Precision register of a tensor; bit 0 holds signedness (IsSigned) and bit 6 the NHCWB16
        /// layout (IsNHCWB16Layout).
        /// </summary>
        private ushort GetPrecision(FeatureMap map)
        {
            return map switch
            {
                FeatureMap.Ifm => commandRegisters.IfmPrecision,
                FeatureMap.Ifm2 => commandRegisters.Ifm2Precision,
                FeatureMap.Ofm => commandRegisters.OfmPrecision,
                _ => throw new UnreachableException()
            };
        }
        
        private bool IsSigned(FeatureMap map)
        {
            return (GetPrecision(map) & 0x1) != 0;
        }
        
        private bool IsNHCWB16Layout(FeatureMap map)
        {
            return (GetPrecision(map) & 0x40) != 0;
        }
        
        /// <summary>
        /// X, Y and C strides as signed byte distances; C is used only by the NHCWB16 layout.
        /// </summary>
        private (long Width, long Height, long Channel) GetTensorStrides(FeatureMap map)
        {
            return map switch
            {
                FeatureMap.Ifm => (commandRegisters.IfmStrideX, commandRegisters.IfmStrideY, commandRegisters.IfmStrideC),
                FeatureMap.Ifm2 => (commandRegisters.Ifm2StrideX, commandRegisters.Ifm2StrideY, commandRegisters.Ifm2StrideC),
                FeatureMap.Ofm => (commandRegisters.OfmStrideX, commandRegisters.OfmStrideY, commandRegisters.OfmStrideC),
                _ => throw new UnreachableException()
            };
        }
        
        /// <summary>
        /// When signed, given or taken from the tensor's precision, the 16-bit register is read as
        /// two's complement, so 0xFF80 gives -128; unsigned it stays 65408.
        /// </summary>
        private long GetZeroPoint(FeatureMap map, bool? signed = null)
        {
            var value = map switch
            {
                FeatureMap.Ifm => commandRegisters.IfmZeroPoint,
                FeatureMap.Ifm2 => commandRegisters.Ifm2ZeroPoint,
                FeatureMap.Ofm => commandRegisters.OfmZeroPoint,
                _ => throw new UnreachableException()
            };
            return (signed ?? IsSigned(map)) ? unchecked((short)value) : value;
        }
        
        /// <summary>
        /// Allowed input zero points: signed 8-bit in -128..127, unsigned 8-bit in 0..255, unsigned
        /// 16-bit only 0 or 32768, and 0 for every other width.
        /// </summary>
        private bool ValidateZeroPoint(FeatureMap map, int byteLength, bool signed)
        {
            var value = GetZeroPoint(map, signed);
            var valid = signed
                ? (byteLength == 1 && value >= sbyte.MinValue && value <= sbyte.MaxValue)
                    || (byteLength != 1 && value == 0)
                : (byteLength == 1 && value >= byte.MinValue && value <= byte.MaxValue)
                    || (byteLength == 2 && (value == 0 || value == 32768))
                    || (byteLength != 1 && byteLength != 2 && value == 0);
            if(!valid)
            {
                this.ErrorLog("Invalid {0} zero point: {1}", map, value);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// The OFM zero point must lie in -128..127 for signed output; unsigned output allows
        /// 0..255 or 32768.
        /// </summary>
        private bool ValidateOutputZeroPoint(FeatureMap map, FusedActivation activation)
        {
            var value = GetZeroPoint(map, activation.OutputSigned);
            var valid = activation.OutputSigned
                ? (value >= sbyte.MinValue && value <= sbyte.MaxValue)
                : (value <= byte.MaxValue || value == 32768);
            if(!valid)
            {
                this.ErrorLog("Invalid {0} zero point: {1}", map, value);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Multiplies by the 31-bit input scale, shifts right with rounding and wraps to 32 bits.
        /// Only 8-bit and signed 16-bit IFMs are scaled; other widths pass through. The IFM
        /// precision decides this for IFM2 too, which validation keeps equal. With scale 0x40000000
        /// and shift 30, an input of 5 stays 5.
        /// </summary>
        private long ScaleInput(FeatureMap map, long value)
        {
            var (ifmSigned, ifmByteLength) = DecodeActivationType(commandRegisters.IfmPrecision, false, true);
            if(ifmByteLength != 1 && !(ifmByteLength == 2 && ifmSigned))
            {
                return value;
            }
            var scale = map == FeatureMap.Ifm ? commandRegisters.IfmScale : commandRegisters.Ifm2Scale;
            var shift = map == FeatureMap.Ifm ? commandRegisters.IfmScaleShift : commandRegisters.Ifm2ScaleShift;
            var doubleRound = map == FeatureMap.Ifm
                ? commandRegisters.IfmScaleDoubleRound : commandRegisters.Ifm2ScaleDoubleRound;
            // The one-bit input rounding mode picks Natural when set and DoubleSymmetric when
            // clear.
            var rounding = (map == FeatureMap.Ifm ? commandRegisters.IfmScaleRoundMode : commandRegisters.Ifm2ScaleRoundMode) != 0
                ? RoundingMode.Natural : RoundingMode.DoubleSymmetric;
            return unchecked((int)RoundedShiftRight(checked(value * scale), shift, rounding, doubleRound));
        }
        
        /// <summary>
        /// Maps the 3-bit OFM rounding mode register onto RoundingMode; values 6 and 7 are reserved
        /// and throw, which TryRescale turns into an error.
        /// </summary>
        private RoundingMode GetOfmRoundingMode()
        {
            return commandRegisters.OfmScaleRoundMode switch
            {
                0 => RoundingMode.DoubleSymmetric,
                1 => RoundingMode.Natural,
                2 => RoundingMode.DoubleAsymmetric,
                3 => RoundingMode.Symmetric,
                4 => RoundingMode.TruncateToZero,
                5 => RoundingMode.TruncateToLower,
                _ => throw new InvalidOperationException("Reserved OFM rounding mode")
            };
        }
        
        /// <summary>
        /// None passes the value through; otherwise global scaling must be on (OFM precision bit
        /// 8), the value is multiplied by OfmScale unless mode is ShiftOnly, then shifted right by
        /// OfmScaleShift with the OFM rounding mode. 100 with scale 0x40000000 and shift 31 gives
        /// 50.
        /// </summary>
        private bool TryRescale(long accumulator, RescaleMode mode, out long result)
        {
            result = 0;
            if(mode == RescaleMode.None)
            {
                result = accumulator;
                return true;
            }
            if((commandRegisters.OfmPrecision & 0x100) == 0)
            {
                this.ErrorLog("Elementwise operations require global output scaling");
                return false;
            }
            RoundingMode rounding;
            try
            {
                rounding = GetOfmRoundingMode();
            }
            catch(InvalidOperationException)
            {
                this.ErrorLog("Reserved OFM rounding mode");
                return false;
            }
            try
            {
                // The product is checked, so a 64-bit overflow becomes an error instead of
                // wrapping.
                var scalableValue = mode == RescaleMode.ShiftOnly ? accumulator
                    : checked(accumulator * commandRegisters.OfmScale);
                result = RoundedShiftRight(scalableValue, commandRegisters.OfmScaleShift, rounding,
                    commandRegisters.OfmScaleDoubleRound);
                return true;
            }
            catch(OverflowException)
            {
                this.ErrorLog("Scaling product exceeds the signed 64-bit range");
                return false;
            }
        }
        
        /// <summary>
        /// Decodes the activation register once per operation: function in bits 0..4, bit 12 clear
        /// to clamp to the min/max registers, and bits 8..11 and 13..15 required to be zero. Only
        /// function 0 (ActivationKind.None) is accepted. Limits are sign-interpreted for a signed
        /// OFM, so min 0xFF80 and max 0x007F give -128..127.
        /// </summary>
        private bool TryPrepareActivation(out FusedActivation activation)
        {
            activation = default;
            var value = commandRegisters.Activation;
            var function = value & 0x1F;
            var clipRange = ((value >> 12) & 0x1) == 0 ? ActivationClipRange.B16 : ActivationClipRange.None;
            if((value & 0xEF00) != 0)
            {
                this.ErrorLog("Invalid activation encoding: 0x{0:X}", value);
                return false;
            }
            var kind = function switch
            {
                0 => ActivationKind.None,
                10 => ActivationKind.Tanh,
                11 => ActivationKind.Sigmoid,
                1 => ActivationKind.LutU8U8,
                4 => ActivationKind.LutS8S8,
                5 => ActivationKind.LutS8S16,
                7 => ActivationKind.LutS8S32,
                8 => ActivationKind.LutS16S16,
                9 => ActivationKind.LutS16S32,
                _ => ActivationKind.Reserved
            };
            if(kind == ActivationKind.Reserved)
            {
                this.ErrorLog("Reserved activation function: {0}", function);
                return false;
            }
            if(kind != ActivationKind.None)
            {
                this.ErrorLog("Lookup table activations are not implemented for U85 elementwise operations");
                return false;
            }
            var signed = IsSigned(FeatureMap.Ofm);
            activation = new FusedActivation
            {
                ClipRange = clipRange,
                OutputZeroPoint = GetZeroPoint(FeatureMap.Ofm, signed),
                ClipMinimum = signed ? unchecked((short)commandRegisters.ActivationMin) : commandRegisters.ActivationMin,
                ClipMaximum = signed ? unchecked((short)commandRegisters.ActivationMax) : commandRegisters.ActivationMax,
                OutputSigned = signed,
            };
            // A reversed clamp range is rejected only when clamping is enabled.
            if(clipRange == ActivationClipRange.B16 && activation.ClipMinimum > activation.ClipMaximum)
            {
                this.ErrorLog("Activation minimum exceeds maximum");
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Adds the OFM zero point, wraps to 32 bits and clamps if enabled: 50 with zero point -3
        /// and limits -128..127 gives 47, while 200 with zero point 0 gives 127.
        /// </summary>
        private long ActivationStage(long value, FusedActivation activation)
        {
            value = unchecked((int)(value + activation.OutputZeroPoint));
            if(activation.ClipRange == ActivationClipRange.B16)
            {
                value = Math.Clamp(value, activation.ClipMinimum, activation.ClipMaximum);
            }
            return value;
        }
        
        /// <summary>
        /// Reads one input element at the width and signedness of its precision and returns it
        /// minus the zero point, so an unsigned 8-bit 200 with zero point 128 yields 72.
        /// </summary>
        private bool TryGetFeatureMapValue(FeatureMap map, long row, long column, long channel, out long value)
        {
            value = 0;
            if(!TryGetElementAddress(map, row, column, channel, out var address))
            {
                return false;
            }
            var (signed, byteLength) = DecodeActivationType(GetPrecision(map), false, true);
            var bytes = sysbus.ReadBytes(address, byteLength);
            value = ReadValue(bytes, 0, byteLength, signed) - GetZeroPoint(map);
            return true;
        }
        
        /// <summary>
        /// Stores one output element. A 1x1x1 stripe also sets result_flag from bit 0 of the value
        /// for conditional branches, even when OFM storage is disabled, so a single-element
        /// operation can act purely as a condition.
        /// </summary>
        private bool WriteFeatureMapValue(FeatureMap map, long row, long column, long channel, long value)
        {
            var (ofmWidth, ofmHeight, ofmDepth) = GetOfmStripeDimensions();
            if(ofmWidth == 1 && ofmHeight == 1 && ofmDepth == 1)
            {
                conditionResultFlag.Value = (value & 1) != 0;
            }
            // OFM storage mode None skips the memory write and still reports success.
            if(((GetPrecision(map) >> 14) & 0x3) == (int)TileStorage.None)
            {
                return true;
            }
            if(!TryGetElementAddress(map, row, column, channel, out var address))
            {
                return false;
            }
            // The value is encoded at the OFM byte width into a new buffer and written in one bus
            // access.
            var byteLength = DecodeActivationType(GetPrecision(map), true, true).ByteLength;
            var bytes = new byte[byteLength];
            WriteValue(bytes, 0, value, byteLength);
            sysbus.WriteBytes(bytes, address);
            return true;
        }
        
        /// <summary>
        /// Turns a tensor coordinate into a bus address: picks a tile and tile-local row and column
        /// from the storage mode, adds the tile base to the region base pointer, then adds the
        /// layout offset from the signed strides, checking each step for overflow or underflow.
        /// </summary>
        private bool TryGetElementAddress(FeatureMap map, long row, long column, long channel, out ulong address)
        {
            address = 0;
            var precision = GetPrecision(map);
            var elementSize = DecodeActivationType(precision, map == FeatureMap.Ofm, true).ByteLength;
            var storageMode = (precision >> 14) & 0x3;
            var (tileWidth, tileHeight, _) = GetTensorDimensions(map);
            var tileHeight1 = GetTileHeight1(map);
            var tile = 0L;
            switch(storageMode)
            {
                // Columns at or past the tile-0 width move right; the top tile's height is height1
                // for tile 1 and height0 otherwise, and rows below it move down two tiles. With
                // width0 8, height0 4 and height1 6, (row 7, column 10) becomes tile 3 at (1, 2).
                case (int)TileStorage.Tile2x2:
                    if(column >= tileWidth)
                    {
                        column -= tileWidth;
                        tile += 1;
                    }
                    var topTileHeight = tile == 1 ? tileHeight1 : tileHeight;
                    if(row >= topTileHeight)
                    {
                        row -= topTileHeight;
                        tile += 2;
                    }
                    break;
                // Tiles stack vertically, with height0 ending tile 0 and height1 ending tile 1,
                // both counted from row 0. With height0 4 and height1 10, row 6 is row 2 of tile 1
                // and row 12 is row 2 of tile 2.
                case (int)TileStorage.Tile3x1:
                    if(row >= tileHeight1)
                    {
                        row -= tileHeight1;
                        tile = 2;
                    }
                    else if(row >= tileHeight)
                    {
                        row -= tileHeight;
                        tile = 1;
                    }
                    break;
                // Without tiling every element lives in tile 0.
                case (int)TileStorage.None:
                    break;
                // Chained storage (value 2) has no tile mapping here and is refused.
                default:
                    this.ErrorLog("Unsupported {0} storage mode: {1}", map, storageMode);
                    return false;
            }
            if(!TryGetBaseAddress(map, (int)tile, out var baseAddress))
            {
                return false;
            }

            var (strideX, strideY, strideC) = GetTensorStrides(map);
            long relativeOffset;
            try
            {
                // NHCWB16 groups channels in bricks of 16: brick index times the C stride, plus
                // row times the Y stride, plus 16 elements per column, plus the channel within the
                // brick. For 1-byte elements, C stride 64 and Y stride 256, (row 1, column 3,
                // channel 18) gives 64 + 256 + 48 + 2 = 370. NHWC uses channel times element size
                // plus the row and column strides.
                relativeOffset = IsNHCWB16Layout(map)
                    ? checked((channel / 16) * strideC + row * strideY + column * 16 * elementSize + (channel % 16) * elementSize)
                    : checked(channel * elementSize + row * strideY + column * strideX);
            }
            catch(OverflowException)
            {
                this.ErrorLog("{0} element address overflow", map);
                return false;
            }

            // Strides may be negative, so the offset is applied in either direction with explicit
            // bounds checks against the 64-bit address range.
            if(relativeOffset >= 0)
            {
                if((ulong)relativeOffset > ulong.MaxValue - baseAddress)
                {
                    this.ErrorLog("{0} element address overflow", map);
                    return false;
                }
                address = baseAddress + (ulong)relativeOffset;
            }
            else
            {
                var magnitude = (ulong)-relativeOffset;
                if(baseAddress < magnitude)
                {
                    this.ErrorLog("{0} element address underflow", map);
                    return false;
                }
                address = baseAddress - magnitude;
            }
            return true;
        }
        
        /// <summary>
        /// Picks the tensor's region and the base register of tile 0..2; any higher tile number
        /// uses base 3.
        /// </summary>
        private bool TryGetBaseAddress(FeatureMap map, int tile, out ulong address)
        {
            var (region, tileBase) = map switch
            {
                FeatureMap.Ifm => (commandRegisters.IfmRegion, tile switch
                    {
                        0 => commandRegisters.IfmBase0,
                        1 => commandRegisters.IfmBase1,
                        2 => commandRegisters.IfmBase2,
                        _ => commandRegisters.IfmBase3
                    }),
                FeatureMap.Ifm2 => (commandRegisters.Ifm2Region, tile switch
                    {
                        0 => commandRegisters.Ifm2Base0,
                        1 => commandRegisters.Ifm2Base1,
                        2 => commandRegisters.Ifm2Base2,
                        _ => commandRegisters.Ifm2Base3
                    }),
                FeatureMap.Ofm => (commandRegisters.OfmRegion, tile switch
                    {
                        0 => commandRegisters.OfmBase0,
                        1 => commandRegisters.OfmBase1,
                        2 => commandRegisters.OfmBase2,
                        _ => commandRegisters.OfmBase3
                    }),
                _ => throw new UnreachableException()
            };
            return TryGetBufferAddress(region, tileBase, out address, $"{map} tile {tile}");
        }
        
        /// <summary>
        /// Adds an offset to the 40-bit base of a region: region r uses base-pointer registers 2r
        /// (bits 0..31) and 2r+1 (bits 32..39), so region 2 reads registers 4 and 5. Regions
        /// outside 0..7 and sums past the 64-bit range fail.
        /// </summary>
        private bool TryGetBufferAddress(int region, ulong offset, out ulong address, string description)
        {
            address = 0;
            if(region < 0 || region >= RegionCount)
            {
                this.ErrorLog("Invalid {0} region: {1}", description, region);
                return false;
            }
            var regionAddress = (basePointers[2 * region + 1].Value << 32) | basePointers[2 * region].Value;
            if(regionAddress > ulong.MaxValue - offset)
            {
                this.ErrorLog("{0} address overflow", description);
                return false;
            }
            address = regionAddress + offset;
            return true;
        }
        
        /// <summary>
        /// Turns the stored height1-minus-one register into a count, e.g. 5 gives 6.
        /// </summary>
        private long GetTileHeight1(FeatureMap map)
        {
            var heightMinusOne = map switch
            {
                FeatureMap.Ifm => commandRegisters.IfmHeight1M1,
                FeatureMap.Ifm2 => commandRegisters.Ifm2Height1M1,
                FeatureMap.Ofm => commandRegisters.OfmHeight1M1,
                _ => throw new UnreachableException()
            };
            return 1 + heightMinusOne;
        }
        
        /// <summary>
        /// Tile-0 width, height and channel count, each stored minus one; IFM2 takes its channel
        /// count from the IFM depth register because the shadow has no depth field for it.
        /// </summary>
        private (int Width, int Height, int Channels) GetTensorDimensions(FeatureMap map)
        {
            return map switch
            {
                FeatureMap.Ifm => (commandRegisters.IfmWidth0M1 + 1, commandRegisters.IfmHeight0M1 + 1,
                    commandRegisters.IfmDepthM1 + 1),
                FeatureMap.Ifm2 => (commandRegisters.Ifm2Width0M1 + 1, commandRegisters.Ifm2Height0M1 + 1,
                    commandRegisters.IfmDepthM1 + 1),
                FeatureMap.Ofm => (commandRegisters.OfmWidth0M1 + 1, commandRegisters.OfmHeight0M1 + 1,
                    commandRegisters.OfmDepthM1 + 1),
                _ => throw new UnreachableException()
            };
        }
        
        /// <summary>
        /// Full output stripe used as the elementwise loop bounds; registers 7, 3 and 15 give 8 x 4
        /// x 16 elements.
        /// </summary>
        private (int Width, int Height, int Channels) GetOfmStripeDimensions()
        {
            return (commandRegisters.OfmWidthM1 + 1, commandRegisters.OfmHeightM1 + 1, commandRegisters.OfmDepthM1 + 1);
        }
        
        /// <summary>
        /// Values 0..2 are cast to IfmUpscaleMode; larger values are refused.
        /// </summary>
        private bool TryGetIfmUpscale(out IfmUpscaleMode upscale)
        {
            var value = commandRegisters.IfmUpscale;
            if(value > 2)
            {
                this.ErrorLog("Unsupported IFM upscale mode: {0}", value);
                upscale = IfmUpscaleMode.None;
                return false;
            }
            upscale = (IfmUpscaleMode)value;
            return true;
        }

        /// <summary>
        /// Builds the register map; fields captured with out are the state the interpreter shares
        /// with software, and callbacks on Command, Reset, QBASE and QSIZE connect software writes
        /// to the interpreter.
        /// </summary>
        private void DefineRegisters()
        {
            Registers.Id.Define(this, Identifier);
            // Status is read-only to software; the interpreter sets its flags, and only a reset
            // clears them, except irq_raised, which clear_irq also drops.
            Registers.Status.Define(this)
                .WithValueField(16, 16, out irqHistoryMask, FieldMode.Read, name: "irq_history_mask")
                .WithTag("faulting_channel", 12, 4)
                .WithTag("faulting_interface", 11, 1)
                .WithReservedBits(10, 1)
                .WithFlag(9, out branchFault, FieldMode.Read, name: "branch_fault")
                .WithTaggedFlag("ecc_fault", 8)
                .WithReservedBits(7, 1)
                .WithTaggedFlag("pmu_irq_raised", 6)
                .WithFlag(5, out commandEndReached, FieldMode.Read, name: "cmd_end_reached")
                .WithFlag(4, out commandParseError, FieldMode.Read, name: "cmd_parse_error")
                .WithFlag(3, FieldMode.Read, valueProviderCallback: _ => false, name: "reset_status")
                .WithFlag(2, out busStatus, FieldMode.Read, name: "bus_status")
                .WithFlag(1, out irqRaised, FieldMode.Read, name: "irq_raised")
                .WithFlag(0, out isRunning, FieldMode.Read, name: "state");
            // Reset value 0xC sets clock_q_enable and power_q_enable. Writing bits 16..31 clears
            // those bits of the IRQ history (history 0x0005 with 0x0001 written becomes 0x0004);
            // clear_irq drops the interrupt; bit 0 runs the command stream before the write
            // completes; stop_request during a run only logs a warning.
            Registers.Command.Define(this, 0xC)
                .WithValueField(16, 16, FieldMode.Read | FieldMode.Write, name: "clear_irq_history",
                    writeCallback: (_, value) => irqHistoryMask.Value &= ~value)
                .WithReservedBits(5, 11)
                .WithFlag(4, FieldMode.Read | FieldMode.Write, name: "stop_request",
                    writeCallback: (_, value) =>
                    {
                        if(value && isRunning.Value)
                        {
                            this.WarningLog("stop_request while running is not supported");
                        }
                    })
                .WithFlag(3, FieldMode.Read | FieldMode.Write, name: "power_q_enable")
                .WithFlag(2, FieldMode.Read | FieldMode.Write, name: "clock_q_enable")
                .WithFlag(1, FieldMode.Read | FieldMode.Write, name: "clear_irq",
                    writeCallback: (_, value) =>
                    {
                        if(value)
                        {
                            irqRaised.Value = false;
                            UpdateInterrupts();
                        }
                    })
                .WithFlag(0, FieldMode.Read | FieldMode.Write, name: "transition_to_running_state",
                    writeCallback: (_, value) =>
                    {
                        // Writing 0 does nothing; each write of 1 starts or resumes a run, subject
                        // to the refusals in ExecuteCommandStream.
                        if(value)
                        {
                            ExecuteCommandStream();
                        }
                    });
            // Any write to Reset performs SoftReset, which carries the pending levels into the
            // active Protection fields.
            Registers.Reset.Define(this)
                .WithReservedBits(2, 30)
                .WithEnumField(1, 1, out pendingSecurityLevel, name: "pending_CSL")
                .WithEnumField(0, 1, out pendingPrivilegeLevel, name: "pending_CPL")
                .WithWriteCallback((_, __) => SoftReset());
            // QBASE and QSIZE writes call QueueUpdated so a changed queue discards any stop
            // position.
            Registers.QueueBase0.Define(this)
                .WithValueField(0, 32, out queueBase0, name: "QBASE[31:0]", writeCallback: (_, __) => QueueUpdated());
            Registers.QueueBase1.Define(this)
                .WithReservedBits(8, 24)
                .WithValueField(0, 8, out queueBase1, name: "QBASE[39:32]", writeCallback: (_, __) => QueueUpdated());
            // QREAD is read-only and is the interpreter's own read offset, so software sees where
            // the last run stopped or failed.
            Registers.QueueRead.Define(this)
                .WithValueField(0, 32, out queueReadOffset, FieldMode.Read, name: "QREAD");
            Registers.QueueConfig.Define(this)
                .WithReservedBits(2, 30)
                .WithValueField(0, 2, out queueConfig, name: "cmd_region0");
            Registers.QueueSize.Define(this)
                .WithValueField(0, 32, out queueSize, name: "QSIZE", writeCallback: (_, __) => QueueUpdated());
            Registers.Protection.Define(this)
                .WithReservedBits(2, 30)
                .WithEnumField(1, 1, out activeSecurityLevel, FieldMode.Read, name: "active_CSL")
                .WithEnumField(0, 1, out activePrivilegeLevel, FieldMode.Read, name: "active_CPL");
            // Values come from the Configs row chosen at construction; 256 MACs report macs_per_cc
            // 8, num_axi_sram 1, num_axi_ext 0 and num_wd 0.
            Registers.Config.Define(this)
                .WithValueField(28, 4, FieldMode.Read, valueProviderCallback: _ => ProductConfiguration, name: "product")
                .WithFlag(27, FieldMode.Read, valueProviderCallback: _ => false, name: "custom_dma")
                .WithReservedBits(14, 13)
                .WithValueField(12, 2, FieldMode.Read, valueProviderCallback: _ => config.NumWdLog2, name: "num_wd")
                .WithReservedBits(11, 1)
                .WithValueField(10, 1, FieldMode.Read, valueProviderCallback: _ => config.AxiExtLog2, name: "num_axi_ext")
                .WithValueField(8, 2, FieldMode.Read, valueProviderCallback: _ => config.AxiSramLog2, name: "num_axi_sram")
                .WithValueField(4, 4, FieldMode.Read, valueProviderCallback: _ => CommandStreamVersion, name: "cmd_stream_version")
                .WithValueField(0, 4, FieldMode.Read, valueProviderCallback: _ => config.MacsLog2, name: "macs_per_cc");
            // result_flag is read-only; WriteFeatureMapValue sets it and conditional branches read
            // it.
            Registers.ConditionStatus.Define(this)
                .WithReservedBits(1, 31)
                .WithFlag(0, out conditionResultFlag, FieldMode.Read, name: "result_flag");
            Registers.PowerControl.Define(this)
                .WithReservedBits(6, 26)
                .WithValueField(0, 6, FieldMode.Read | FieldMode.Write, name: "mac_step_cycles");
            // Gives each of the eight regions a two-bit field, packed into bits 0..15.
            var regionConfig = Registers.RegionConfig.Define(this)
                .WithReservedBits(16, 16);
            for(var region = 0; region < RegionCount; region++)
            {
                regionConfig.WithValueField(region * 2, 2, out this.regionConfig[region], FieldMode.Read | FieldMode.Write, name: $"region{region}");
            }
            
            // Four memory-attribute registers at 0x40..0x4C, each with its own memtype, axi_port
            // and mem_domain fields indexed by register number.
            Registers.MemoryAttribute0.DefineMany(this, MemoryAttributeCount, stepInBytes: 4, setup: (register, index) => register
                .WithReservedBits(8, 24)
                .WithValueField(4, 4, out memoryType[index], FieldMode.Read | FieldMode.Write, name: "memtype")
                .WithReservedBits(3, 1)
                .WithFlag(2, out axiPortExternal[index], FieldMode.Read | FieldMode.Write, name: "axi_port")
                .WithValueField(0, 2, out memoryDomain[index], FieldMode.Read | FieldMode.Write, name: "mem_domain")
            );
            // Two read-write AXI limit registers at 0x50 and 0x54 with identical layouts.
            Registers.AxiSram.DefineMany(this, 2, stepInBytes: 4, setup: (register, _) => register
                .WithReservedBits(18, 14)
                .WithValueField(16, 2, FieldMode.Read | FieldMode.Write, name: "max_beats")
                .WithReservedBits(13, 3)
                .WithValueField(8, 5, FieldMode.Read | FieldMode.Write, name: "max_outstanding_write_m1")
                .WithReservedBits(6, 2)
                .WithValueField(0, 6, FieldMode.Read | FieldMode.Write, name: "max_outstanding_read_m1")
            );
            // Read-only capability registers at 0x60 and 0x64, fed from the SRAM and external pin
            // values respectively: bits 16..17, 8..12 and 0..5 of the pin value.
            Registers.ConfigSramCap.DefineMany(this, 2, stepInBytes: 4, setup: (register, index) =>
            {
                var pins = index == 0 ? configSramCapPins : configExtCapPins;
                register
                    .WithReservedBits(18, 14)
                    .WithValueField(16, 2, FieldMode.Read, name: "max_beats", valueProviderCallback: _ => (pins >> 16) & 0x3)
                    .WithReservedBits(13, 3)
                    .WithValueField(8, 5, FieldMode.Read, name: "max_outstanding_write_m1", valueProviderCallback: _ => (pins >> 8) & 0x1F)
                    .WithReservedBits(6, 2)
                    .WithValueField(0, 6, FieldMode.Read, name: "max_outstanding_read_m1", valueProviderCallback: _ => pins & 0x3F);
            });
            // Each hash register pair exposes bits 6..39 of its pin value.
            DefineHashRegisters(Registers.ConfigSramHash0Low, Registers.ConfigSramHash0High, configSramHash0Pins, "CFG_SRAM_HASH0");
            DefineHashRegisters(Registers.ConfigSramHash1Low, Registers.ConfigSramHash1High, configSramHash1Pins, "CFG_SRAM_HASH1");
            DefineHashRegisters(Registers.ConfigExtHash0Low, Registers.ConfigExtHash0High, configExtHash0Pins, "CFG_EXT_HASH0");
            // Sixteen registers form eight 40-bit region bases: even registers hold bits 0..31 and
            // odd registers bits 32..39 of region index / 2.
            Registers.BasePointer0.DefineMany(this, 2 * RegionCount, stepInBytes: 4,
                setup: (register, index) =>
                {
                    if(index % 2 == 0)
                    {
                        register.WithValueField(0, 32, out basePointers[index], FieldMode.Read | FieldMode.Write, name: $"BASEP{index / 2}[31:0]");
                    }
                    else
                    {
                        register
                            .WithReservedBits(8, 24)
                            .WithValueField(0, 8, out basePointers[index], FieldMode.Read | FieldMode.Write, name: $"BASEP{index / 2}[39:32]");
                    }
                }
            );
            // Identification registers return fixed values.
            Registers.PeripheralId4.Define(this, 0x4);
            Registers.PeripheralId5.Define(this, 0x0);
            Registers.PeripheralId6.Define(this, 0x0);
            Registers.PeripheralId7.Define(this, 0x0);
            Registers.PeripheralId0.Define(this, 0x82);
            Registers.PeripheralId1.Define(this, 0xB5);
            Registers.PeripheralId2.Define(this, 0xB);
            Registers.PeripheralId3.Define(this, 0x0);
            Registers.ComponentId0.Define(this, 0xD);
            Registers.ComponentId1.Define(this, 0xF0);
            Registers.ComponentId2.Define(this, 0x5);
            Registers.ComponentId3.Define(this, 0xB1);
        }

        /// <summary>
        /// Exposes a 40-bit pin value through two read-only registers: the low one returns bits
        /// 6..31 in place with bits 0..5 reserved, the high one returns bits 32..39 in its low
        /// byte.
        /// </summary>
        private void DefineHashRegisters(Registers low, Registers high, ulong pins, string name)
        {
            low.Define(this)
                .WithValueField(6, 26, FieldMode.Read, name: name + "[31:6]",
                    valueProviderCallback: _ => (pins >> 6) & 0x3FFFFFF)
                .WithReservedBits(0, 6);
            high.Define(this)
                .WithReservedBits(8, 24)
                .WithValueField(0, 8, FieldMode.Read, name: name + "[39:32]",
                    valueProviderCallback: _ => (pins >> 32) & 0xFF);
        }

        private readonly int macsPerCycle;
        /// <summary>
        /// Shadow of every register the command stream can set; values persist across runs until a
        /// reset replaces the object, so a stream may rely on settings left by an earlier one.
        /// </summary>
        private CommandRegisterState commandRegisters = new();
        /// <summary>
        /// Set only by OpStop; tells the next run to continue from QREAD instead of offset zero.
        /// </summary>
        private bool resumeAfterStop;
        /// <summary>
        /// Status state bit, true from the start of a run until its stop.
        /// </summary>
        private IFlagRegisterField isRunning;
        private IValueRegisterField irqHistoryMask;
        private IFlagRegisterField busStatus;
        private IValueRegisterField queueBase0;
        private IValueRegisterField queueBase1;
        private IValueRegisterField queueSize;
        private IEnumRegisterField<SecurityLevel> pendingSecurityLevel;
        private IEnumRegisterField<PrivilegeLevel> pendingPrivilegeLevel;
        private IEnumRegisterField<SecurityLevel> activeSecurityLevel;
        private IEnumRegisterField<PrivilegeLevel> activePrivilegeLevel;
        private IFlagRegisterField commandParseError;
        /// <summary>
        /// QREAD field, used directly as the interpreter's byte offset into the queue.
        /// </summary>
        private IValueRegisterField queueReadOffset;
        private IFlagRegisterField commandEndReached;
        private IFlagRegisterField irqRaised;
        private IFlagRegisterField branchFault;
        /// <summary>
        /// Set by single-element elementwise results and read by conditional branches.
        /// </summary>
        private IFlagRegisterField conditionResultFlag;
        private IValueRegisterField queueConfig;
        private readonly ulong configSramCapPins;
        private readonly ulong configExtCapPins;
        private readonly ulong configSramHash0Pins;
        private readonly ulong configSramHash1Pins;
        private readonly ulong configExtHash0Pins;
        private readonly U85Config config;
        private readonly DmaEngine dmaEngine;
        /// <summary>
        /// Largest accepted QSIZE, 16 MiB.
        /// </summary>
        private const uint MaximumCommandBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Upper bound on decoded commands per run, guarding against branch loops.
        /// </summary>
        private const ulong MaximumExecutedCommands = 10_000_000;
        /// <summary>
        /// Values of descriptor bits 10..15 that mark a one-word CMD0 and a two-word CMD1.
        /// </summary>
        private const uint Cmd0Encoding = 0;
        private const uint Cmd1Encoding = 16;
        private const uint Identifier = 0x20008001;
        private const ulong ProductConfiguration = 0x2;
        private const ulong CommandStreamVersion = 1;
        private const int RegionCount = 8;
        private const int MemoryAttributeCount = 4;
        /// <summary>
        /// Two registers per region.
        /// </summary>
        private const uint BasePointerCount = 16;
        private readonly IValueRegisterField[] basePointers = new IValueRegisterField[BasePointerCount];
        private readonly IValueRegisterField[] regionConfig = new IValueRegisterField[RegionCount];
        private readonly IValueRegisterField[] memoryType = new IValueRegisterField[MemoryAttributeCount];
        private readonly IFlagRegisterField[] axiPortExternal = new IFlagRegisterField[MemoryAttributeCount];
        private readonly IValueRegisterField[] memoryDomain = new IValueRegisterField[MemoryAttributeCount];
        /// <summary>
        /// Supported MAC counts mapped to Config register fields; MacsLog2 is log2 of the key, e.g.
        /// 2^9 = 512.
        /// </summary>
        private static readonly Dictionary<int, U85Config> Configs = new()
        {
            [128] = new(7, 1, 0, 0),
            [256] = new(8, 1, 0, 0),
            [512] = new(9, 1, 0, 1),
            [1024] = new(10, 1, 1, 2),
            [2048] = new(11, 2, 1, 2),
        };
        
        /// <summary>
        /// Values reported in the read-only Config register fields.
        /// </summary>
        private record U85Config(ulong MacsLog2, ulong AxiSramLog2, ulong AxiExtLog2, ulong NumWdLog2);
        
        /// <summary>
        /// Offsets within the window; the MemoryAttribute, AxiSram/AxiExt,
        /// ConfigSramCap/ConfigExtCap and BasePointer groups are defined as arrays from their first
        /// member with a 4-byte step.
        /// </summary>
        private enum Registers : long
        {
            Id = 0x0,
            Status = 0x4,
            Command = 0x8,
            Reset = 0xC,
            QueueBase0 = 0x10,
            QueueBase1 = 0x14,
            QueueRead = 0x18,
            QueueConfig = 0x1C,
            QueueSize = 0x20,
            Protection = 0x24,
            Config = 0x28,
            ConditionStatus = 0x30,
            PowerControl = 0x38,
            RegionConfig = 0x3C,
            MemoryAttribute0 = 0x40,
            MemoryAttribute1 = 0x44,
            MemoryAttribute2 = 0x48,
            MemoryAttribute3 = 0x4C,
            AxiSram = 0x50,
            AxiExt = 0x54,
            ConfigSramCap = 0x60,
            ConfigExtCap = 0x64,
            ConfigSramHash0Low = 0x68,
            ConfigSramHash0High = 0x6C,
            ConfigSramHash1Low = 0x70,
            ConfigSramHash1High = 0x74,
            ConfigExtHash0Low = 0x78,
            ConfigExtHash0High = 0x7C,
            BasePointer0 = 0x80,
            BasePointer1 = 0x84,
            BasePointer2 = 0x88,
            BasePointer3 = 0x8C,
            BasePointer4 = 0x90,
            BasePointer5 = 0x94,
            BasePointer6 = 0x98,
            BasePointer7 = 0x9C,
            BasePointer8 = 0xA0,
            BasePointer9 = 0xA4,
            BasePointer10 = 0xA8,
            BasePointer11 = 0xAC,
            BasePointer12 = 0xB0,
            BasePointer13 = 0xB4,
            BasePointer14 = 0xB8,
            BasePointer15 = 0xBC,
            PeripheralId4 = 0xFD0,
            PeripheralId5 = 0xFD4,
            PeripheralId6 = 0xFD8,
            PeripheralId7 = 0xFDC,
            PeripheralId0 = 0xFE0,
            PeripheralId1 = 0xFE4,
            PeripheralId2 = 0xFE8,
            PeripheralId3 = 0xFEC,
            ComponentId0 = 0xFF0,
            ComponentId1 = 0xFF4,
            ComponentId2 = 0xFF8,
            ComponentId3 = 0xFFC
        }
        
        private enum PrivilegeLevel
        {
            User,
            Privileged,
        }
        
        private enum SecurityLevel
        {
            Secure,
            NonSecure,
        }
        
        /// <summary>
        /// CMD0 opcodes: values below 0x100 start operations or control flow, and values from 0x100
        /// set a shadow register from the 16-bit parameter.
        /// </summary>
        private enum CommandOpcode : ushort
        {
            OpStop = 0x000,
            OpIrq = 0x001,
            OpConv = 0x002,
            OpDepthwise = 0x003,
            OpPool = 0x005,
            OpElementwise = 0x006,
            OpResize = 0x007,
            OpDmaStart = 0x010,
            OpDmaWait = 0x011,
            OpKernelWait = 0x012,
            OpPmuMask = 0x013,
            SetIfmPadTop = 0x100,
            SetIfmPadLeft = 0x101,
            SetIfmPadRight = 0x102,
            SetIfmPadBottom = 0x103,
            SetIfmDepthM1 = 0x104,
            SetIfmPrecision = 0x105,
            SetIfmUpscale = 0x107,
            SetIfmBroadcast = 0x108,
            SetIfmZeroPoint = 0x109,
            SetIfmWidth0M1 = 0x10A,
            SetIfmHeight0M1 = 0x10B,
            SetIfmHeight1M1 = 0x10C,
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
            SetAccFormat = 0x124,
            SetActivation = 0x125,
            SetActivationMin = 0x126,
            SetActivationMax = 0x127,
            SetWeightRegion = 0x128,
            SetScaleRegion = 0x129,
            SetResizeXScaleNM1 = 0x12A,
            SetResizeYScaleNM1 = 0x12B,
            SetResizeXOffset = 0x12C,
            SetResizeYOffset = 0x12D,
            SetWeightFormat = 0x12E,
            SetBlockdep = 0x12F,
            SetDma0SrcRegion = 0x130,
            SetDma0DstRegion = 0x131,
            SetDma0Size0 = 0x132,
            SetDma0Size1 = 0x133,
            SetDma0IdxRegion = 0x134,
            SetIfm2Broadcast = 0x180,
            SetIfm2Precision = 0x185,
            SetIfm2ZeroPoint = 0x189,
            SetIfm2Width0M1 = 0x18A,
            SetIfm2Height0M1 = 0x18B,
            SetIfm2Height1M1 = 0x18C,
            SetIfm2Region = 0x18F,
        }
        
        /// <summary>
        /// CMD1 opcodes, each followed by a 32-bit payload word; all are register sets except
        /// OpBranch.
        /// </summary>
        private enum PayloadCommandOpcode : ushort
        {
            SetIfmBase0 = 0x000,
            SetIfmBase1 = 0x001,
            SetIfmBase2 = 0x002,
            SetIfmBase3 = 0x003,
            SetIfmStrideX = 0x004,
            SetIfmStrideY = 0x005,
            SetIfmStrideC = 0x006,
            SetOfmBase0 = 0x010,
            SetOfmBase1 = 0x011,
            SetOfmBase2 = 0x012,
            SetOfmBase3 = 0x013,
            SetOfmStrideX = 0x014,
            SetOfmStrideY = 0x015,
            SetOfmStrideC = 0x016,
            SetWeightBase = 0x020,
            SetWeightLength = 0x021,
            SetScaleBase = 0x022,
            SetScaleLength = 0x023,
            SetOfmScale = 0x024,
            SetIfmScale = 0x025,
            SetIfm2Scale = 0x026,
            SetOpScalar = 0x027,
            SetDma0Src = 0x030,
            SetDma0Dst = 0x031,
            SetDma0Len = 0x032,
            SetDma0SrcStride0 = 0x033,
            SetDma0SrcStride1 = 0x034,
            SetDma0DstStride0 = 0x035,
            SetDma0DstStride1 = 0x036,
            SetDma0Idx = 0x037,
            SetDma0IdxMax = 0x038,
            SetDma0IdxSkip1 = 0x039,
            SetIfm2Base0 = 0x080,
            SetIfm2Base1 = 0x081,
            SetIfm2Base2 = 0x082,
            SetIfm2Base3 = 0x083,
            SetIfm2StrideX = 0x084,
            SetIfm2StrideY = 0x085,
            SetIfm2StrideC = 0x086,
            SetWeight1Base = 0x090,
            SetWeight1Length = 0x091,
            SetWeight2Base = 0x092,
            SetWeight2Length = 0x093,
            SetWeight3Base = 0x094,
            SetWeight3Length = 0x095,
            SetResizeXStep = 0x096,
            SetResizeYStep = 0x097,
            OpBranch = 0x100,
        }
        
        /// <summary>
        /// Values equal the OpElementwise parameter, so decoding is a checked cast.
        /// </summary>
        private enum ElementwiseMode : ushort
        {
            Mul = 0,
            Add = 1,
            Sub = 2,
            Min = 3,
            Max = 4,
            LeakyRelu = 5,
            Abs = 6,
            Clz = 7,
            Shr = 8,
            Shl = 9,
            Lsr = 10,
            Div = 11,
            CmpEq = 16,
            CmpNe = 17,
            CmpGe = 18,
            CmpGt = 19,
            And = 33,
            Or = 34,
            Xor = 35,
            Not = 36,
            AndNot = 42,
        }
        
        /// <summary>
        /// Bits 1, 2 and 4 collapse height, width and channel coordinates and combine into modes 3
        /// and 5..7; 8 replaces the operand by OpScalar.
        /// </summary>
        private enum BroadcastMode : ushort
        {
            None = 0,
            Height = 1,
            Width = 2,
            HeightWidth = 3,
            Channel = 4,
            ChannelHeight = 5,
            ChannelWidth = 6,
            ChannelWidthHeight = 7,
            Scalar = 8,
        }
        
        /// <summary>
        /// Function codes from activation bits 0..4; any code without a mapping becomes Reserved.
        /// </summary>
        private enum ActivationKind
        {
            None,
            Tanh,
            Sigmoid,
            LutU8U8,
            LutS8S8,
            LutS8S16,
            LutS8S32,
            LutS16S16,
            LutS16S32,
            Reserved,
        }
        
        /// <summary>
        /// None passes a result through, Global multiplies by OfmScale and then shifts, ShiftOnly
        /// only shifts.
        /// </summary>
        private enum RescaleMode
        {
            None,
            Global,
            ShiftOnly,
        }
        
        /// <summary>
        /// Numbered to match precision bits 14..15.
        /// </summary>
        private enum TileStorage
        {
            Tile2x2,
            Tile3x1,
            Chained,
            None,
        }
        
        /// <summary>
        /// Numbered to match precision bits 6..7.
        /// </summary>
        private enum ActivationFormat
        {
            NHWC,
            NHCWB16,
        }
        
        /// <summary>
        /// B16 (activation bit 12 clear) clamps to the min/max registers; None leaves values
        /// unclamped.
        /// </summary>
        private enum ActivationClipRange
        {
            B16,
            None,
        }
        
        /// <summary>
        /// Activation settings decoded once per operation by TryPrepareActivation and applied per
        /// element by ActivationStage.
        /// </summary>
        private struct FusedActivation
        {
            public ActivationClipRange ClipRange;
            public long OutputZeroPoint;
            public long ClipMinimum;
            public long ClipMaximum;
            public bool OutputSigned;
        }
        
        /// <summary>
        /// Plain mutable fields that are zero on creation; 16-bit entries hold raw CMD0 parameters,
        /// wider entries hold decoded CMD1 values.
        /// </summary>
        private sealed class CommandRegisterState
        {
            public ushort IfmPadTop;
            public ushort IfmPadLeft;
            public ushort IfmPadRight;
            public ushort IfmPadBottom;
            public ushort IfmDepthM1;
            public ushort IfmPrecision;
            public ushort IfmUpscale;
            public ushort IfmBroadcast;
            public ushort IfmZeroPoint;
            public ushort IfmWidth0M1;
            public ushort IfmHeight0M1;
            public ushort IfmHeight1M1;
            public ushort IfmRegion;
            public ushort OfmWidthM1;
            public ushort OfmHeightM1;
            public ushort OfmDepthM1;
            public ushort OfmPrecision;
            public ushort OfmBlkWidthM1;
            public ushort OfmBlkHeightM1;
            public ushort OfmBlkDepthM1;
            public ushort OfmZeroPoint;
            public ushort OfmWidth0M1;
            public ushort OfmHeight0M1;
            public ushort OfmHeight1M1;
            public ushort OfmRegion;
            public ushort KernelWidthM1;
            public ushort KernelHeightM1;
            public ushort KernelStride;
            public ushort AccFormat;
            public ushort Activation;
            public ushort ActivationMin;
            public ushort ActivationMax;
            public ushort WeightRegion;
            public ushort ScaleRegion;
            public ushort ResizeXScaleNM1;
            public ushort ResizeYScaleNM1;
            public ushort ResizeXOffset;
            public ushort ResizeYOffset;
            public ushort WeightFormat;
            public ushort Blockdep;
            public ushort Dma0SrcRegion;
            public ushort Dma0DstRegion;
            public ushort Dma0Size0;
            public ushort Dma0Size1;
            public ushort Dma0IdxRegion;
            public ushort Ifm2Broadcast;
            public ushort Ifm2Precision;
            public ushort Ifm2ZeroPoint;
            public ushort Ifm2Width0M1;
            public ushort Ifm2Height0M1;
            public ushort Ifm2Height1M1;
            public ushort Ifm2Region;
            public ulong IfmBase0;
            public ulong IfmBase1;
            public ulong IfmBase2;
            public ulong IfmBase3;
            public long IfmStrideX;
            public long IfmStrideY;
            public long IfmStrideC;
            public ulong OfmBase0;
            public ulong OfmBase1;
            public ulong OfmBase2;
            public ulong OfmBase3;
            public long OfmStrideX;
            public long OfmStrideY;
            public long OfmStrideC;
            public ulong WeightBase;
            public uint WeightLength;
            public ulong ScaleBase;
            public uint ScaleLength;
            public uint OfmScale;
            public byte OfmScaleShift;
            public byte OfmScaleDoubleRound;
            public byte OfmScaleRoundMode;
            public uint IfmScale;
            public byte IfmScaleShift;
            public byte IfmScaleDoubleRound;
            public byte IfmScaleRoundMode;
            public uint Ifm2Scale;
            public byte Ifm2ScaleShift;
            public byte Ifm2ScaleDoubleRound;
            public byte Ifm2ScaleRoundMode;
            public int OpScalar;
            public ulong Dma0Src;
            public ulong Dma0Dst;
            public ulong Dma0Len;
            public long Dma0SrcStride0;
            public long Dma0SrcStride1;
            public long Dma0DstStride0;
            public long Dma0DstStride1;
            public ulong Dma0Idx;
            public uint Dma0IdxMax;
            public long Dma0IdxSkip1;
            public ulong Ifm2Base0;
            public ulong Ifm2Base1;
            public ulong Ifm2Base2;
            public ulong Ifm2Base3;
            public long Ifm2StrideX;
            public long Ifm2StrideY;
            public long Ifm2StrideC;
            public ulong Weight1Base;
            public uint Weight1Length;
            public ulong Weight2Base;
            public uint Weight2Length;
            public ulong Weight3Base;
            public uint Weight3Length;
            public byte ResizeXOneStepInt;
            public ushort ResizeXBlockStepInt;
            public ushort ResizeXOneStepMod;
            public ushort ResizeXBlockStepMod;
            public byte ResizeYOneStepInt;
            public ushort ResizeYBlockStepInt;
            public ushort ResizeYOneStepMod;
            public ushort ResizeYBlockStepMod;
        }
    }
}
