/*
 * Frame controller state around a 48-byte packet buffer shared by transmit and receive. For TX,
 * FRC_AssembleTxFrame takes the frame length either from a length field in the buffer, as the
 * dynamic length settings describe, or from the fixed length register. It then copies the data and
 * appends a CRC of the width set in the CRC block. For RX, FRC_StoreRxFrame copies the received
 * frame from a store offset into the buffer and sets the stored and threshold flags.
 * Radio-controller state changes set the FRC mode and clear the TX byte count. Per-mode byte
 * counts, the last frame length and the frame-length field record each frame.
 */
using System;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Logging;

namespace Pelvito.Renode.Peripherals.Wireless
{
    // FRC (frame controller): packet buffer, TX frame assembly with CRC, RX storage
    public partial class SiLabs_xG301_LPW
    {
        private void ResetFrc()
        {
            // Clears the packet buffer and all three per-mode byte counts.
            Array.Clear(frcPacketBuffer);
            Array.Clear(frcFrameByteCounts);
            frcRadioMode = FRC_RadioMode.Idle;
            frcFrameLength = 0;
        }

        private void FRC_OnRacStateChanged(RAC_State state)
        {
            // TX and RX states of the radio controller map to the matching mode; any other state
            // is Idle. The TX-active bit is set only in the exact Tx state.
            frcRadioMode = RAC_IsTxState(state) ? FRC_RadioMode.TX : RAC_IsRxState(state) ? FRC_RadioMode.RX : FRC_RadioMode.Idle;
            frcTxActive.Value = state == RAC_State.Tx;
            if(state != RAC_State.Tx)
            {
                // Leaving Tx drops the TX byte count; the RX count is left for FRC_EndRxFrame.
                frcFrameByteCounts[(int)FRC_RadioMode.TX] = 0;
            }
        }

        // Returns the frame to send (data + CRC), or null after raising TXUF when the configured length does not fit
        private byte[] FRC_AssembleTxFrame()
        {
            // The CRC width enum runs 0 to 3, giving 1 to 4 CRC bytes.
            var crcLength = (int)crcWidth.Value + 1;
            var location = (int)frcLengthFieldPosition.Value;
            int total;
            // Disable, Infinite and BlockError are not listed, so they take the fixed-length
            // branch.
            switch(frcDynamicLengthMode.Value)
            {
                case FRC_DynamicLengthMode.SingleByte:
                case FRC_DynamicLengthMode.SingleByteMsb:
                case FRC_DynamicLengthMode.DualByteLsbFirst:
                case FRC_DynamicLengthMode.DualByteMsbFirst:
                    var dual = frcDynamicLengthMode.Value == FRC_DynamicLengthMode.DualByteLsbFirst || frcDynamicLengthMode.Value == FRC_DynamicLengthMode.DualByteMsbFirst;
                    // FRC_BufferByte reads 0 past the buffer's end, so a length field at position
                    // 47 in a dual-byte mode gets 0 as its second byte.
                    uint raw = FRC_BufferByte(location);
                    if(frcDynamicLengthMode.Value == FRC_DynamicLengthMode.DualByteLsbFirst)
                    {
                        raw |= (uint)FRC_BufferByte(location + 1) << 8;
                    }
                    else if(frcDynamicLengthMode.Value == FRC_DynamicLengthMode.DualByteMsbFirst)
                    {
                        // Example: bytes 0x01, 0x20 read MSB first give 0x0120 (288); read LSB
                        // first they give 0x2001.
                        raw = raw << 8 | FRC_BufferByte(location + 1);
                    }
                    if(frcLengthBitOrder.Value == FRC_BitOrder.Reverse)
                    {
                        // The length is reversed over its full 8 or 16 bits before the shift and
                        // mask are applied.
                        raw = FRC_ReverseBits(raw, dual ? 16 : 8);
                    }
                    raw >>= (int)frcLengthShift.Value;
                    if(frcLengthBits.Value != 0)
                    {
                        // Zero length bits means no mask. Example: 0xABCD with shift 4 and 8 bits
                        // gives 0xBC.
                        raw &= (1u << (int)frcLengthBits.Value) - 1;
                    }
                    // The length is counted from the byte after the length field. Example: length
                    // byte 10 at position 0, offset 0, CRC not included, 2-byte CRC: total = 0 +
                    // 10 + 0 + 1 + 2 = 13, of which 11 bytes are data.
                    total = location + (int)raw + (int)frcLengthOffset.Value + 1 + (frcLengthIncludesCrc.Value ? 0 : crcLength);
                    break;
                default:
                    // Example: a fixed length of 19 with a 16-bit CRC gives 20 data bytes and 22
                    // in all.
                    total = (int)frcFixedLength.Value + 1 + crcLength;
                    break;
            }
            var dataLength = total - crcLength;
            // Data must fit the 48-byte buffer. A length byte of 60 gives 61 data bytes, so TXUF
            // is raised and nothing is sent.
            if(dataLength < 1 || dataLength > frcPacketBuffer.Length)
            {
                this.Log(LogLevel.Warning, "TX underflow: frame of {0} data bytes does not fit the packet buffer", dataLength);
                SetFlags(frcTxUnderflowFlag, frcSeqTxUnderflowFlag);
                UpdateInterrupts();
                return null;
            }
            var frame = new byte[total];
            Array.Copy(frcPacketBuffer, frame, dataLength);
            // The CRC covers only the data bytes, not the zeroed CRC slots behind them.
            var crc = FRC_ComputeCrc(frame, dataLength, crcLength);
            for(var i = 0; i < crcLength; i++)
            {
                // Example: CRC 0x1234 over 2 bytes is stored as 0x34, 0x12 by default, or as 0x12,
                // 0x34 when byte reverse is set.
                var shift = 8 * (crcByteReverse.Value ? crcLength - 1 - i : i);
                frame[dataLength + i] = (byte)(crc >> shift);
            }
            // The frame length is recorded in three places: the field, the register field and the
            // TX byte count.
            frcFrameLength = total;
            frcFrameLengthField.Value = (ulong)total;
            frcFrameByteCounts[(int)FRC_RadioMode.TX] = total;
            return frame;
        }

        private void FRC_StoreRxFrame(byte[] frame)
        {
            frcRxActive.Value = true;
            // The RX count always holds the whole frame, even when storing is disabled.
            frcFrameByteCounts[(int)FRC_RadioMode.RX] = frame.Length;
            if(!frcRxStoreDisable.Value)
            {
                // Example: store offset 2 with a 10-byte frame copies 8 bytes to the start of the
                // buffer. An offset past the end copies nothing, and a 60-byte frame is cut to 48
                // bytes.
                var start = Math.Min((int)frcRxStoreOffset.Value, frame.Length);
                var count = Math.Min(frcPacketBuffer.Length, frame.Length - start);
                // The buffer is cleared first, so bytes from an earlier, longer frame do not
                // remain.
                Array.Clear(frcPacketBuffer);
                Array.Copy(frame, start, frcPacketBuffer, 0, count);
                frcPacketBufferCount.Value = (ulong)count;
                SetFlags(frcPacketBufferStoredFlag, frcSeqPacketBufferStoredFlag);
                // This method refreshes the IRQ lines only when the threshold check fires.
                FRC_CheckPacketBufferThreshold();
            }
            frcFrameLength = frame.Length;
            frcFrameLengthField.Value = (ulong)frame.Length;
        }

        private void FRC_EndRxFrame()
        {
            // Closes the frame that FRC_StoreRxFrame opened.
            frcRxActive.Value = false;
            frcFrameByteCounts[(int)FRC_RadioMode.RX] = 0;
        }

        private void FRC_CheckPacketBufferThreshold()
        {
            // Example: threshold 16 with 20 stored bytes sets the flags. With threshold 0 and the
            // check enabled, any store sets them.
            if(frcPacketBufferThresholdEnable.Value && frcPacketBufferCount.Value >= frcPacketBufferThreshold.Value)
            {
                SetFlags(frcPacketBufferThresholdFlag, frcSeqPacketBufferThresholdFlag);
                UpdateInterrupts();
            }
        }

        private byte FRC_BufferByte(int index)
        {
            // Out-of-range indexes read as 0 instead of throwing.
            return index < frcPacketBuffer.Length ? frcPacketBuffer[index] : (byte)0;
        }

        private static uint FRC_ReverseBits(uint value, int width)
        {
            var result = 0u;
            for(var i = 0; i < width; i++)
            {
                // Example: 0x01 reversed over 8 bits is 0x80. Bits above the width are dropped.
                result |= ((value >> i) & 1) << (width - 1 - i);
            }
            return result;
        }

        // 1: CRC-8 (0x07), 2: CRC-16/KERMIT, 3: CRC-24/BLE, 4: CRC-32/ISO-HDLC
        private static uint FRC_ComputeCrc(byte[] data, int length, int crcLength)
        {
            // MSB-first shift register: initial value 0, no final XOR.
            if(crcLength == 1)
            {
                var crc8 = 0u;
                for(var i = 0; i < length; i++)
                {
                    crc8 ^= data[i];
                    for(var bit = 0; bit < 8; bit++)
                    {
                        crc8 = ((crc8 & 0x80) != 0 ? (crc8 << 1) ^ 0x07 : crc8 << 1) & 0xFF;
                    }
                }
                return crc8;
            }
            // The 2-, 3- and 4-byte CRCs use one LSB-first loop with reflected polynomials. Any
            // length other than 1, 2 or 3 takes the CRC-32 settings.
            uint polynomial, crc, xorOut = 0;
            switch(crcLength)
            {
                case 2:
                    polynomial = 0x8408;
                    crc = 0;
                    break;
                case 3:
                    polynomial = 0xDA6000;
                    // The initial value is bit-reversed to match the LSB-first register.
                    crc = FRC_ReverseBits(0x555555, 24);
                    break;
                default:
                    polynomial = 0xEDB88320;
                    // CRC-32 starts with all ones and XORs with all ones at the end.
                    crc = xorOut = 0xFFFFFFFF;
                    break;
            }
            for(var i = 0; i < length; i++)
            {
                crc ^= data[i];
                for(var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ polynomial : crc >> 1;
                }
            }
            return crc ^ xorOut;
        }

        private void CleanupAndResetModem()
        {
            FRC_EndRxFrame();
            // The demodulator goes back to frame search if the radio controller is still in an RX
            // state; otherwise it turns off.
            MODEM_OnStateChanged(RAC_IsRxState(racState));
        }

        private void WriteModemConfigFromRegisters()
        {
        }

        private void UpdateInternalDemodForProtocol()
        {
        }

        private void ZeroFrameDetectTimeoutCounter()
        {
        }

        private void ConfigureIrCalibration()
        {
        }

        private void AGC_IRQ()
        {
        }

        private void Panic(string message)
        {
            // Only logs an error; execution continues.
            this.Log(LogLevel.Error, message);
        }

        private void FRC_OnPacketBufferThresholdWrite()
        {
            // Rechecks at once, so lowering the threshold to or below the stored count sets the
            // flags without a new frame.
            FRC_CheckPacketBufferThreshold();
        }

        private void FRC_OnPacketBufferThresholdEnable()
        {
            // Enabling the check sets the flags at once if the stored count already meets the
            // threshold.
            FRC_CheckPacketBufferThreshold();
        }

        private void WritePacketBuffer(int index, ulong value)
        {
            // Only the low byte of the value is stored.
            frcPacketBuffer[index] = (byte)value;
        }

        private ulong ReadPacketBuffer(int index)
        {
            return frcPacketBuffer[index];
        }

        private IFlagRegisterField frcTxActive, frcRxActive, regC3Field5, frcLengthIncludesCrc, regC20Field1,
            regC20Field2, regC20Field5, regC20Field6, regC20Field7, regC22Field1, regC22Field2, regC22Field3,
            regC22Field4, regC22Field5, regC22Field6, frcTxDoneFlag, regC27Field2, frcTxUnderflowFlag, frcRxDoneFlag,
            regC27Field6, regC27Field7, regC27Field9, regC27Field15, regC27Field16, frcPacketBufferStoredFlag,
            frcPacketBufferThresholdFlag, frcTxDoneInterruptEnable, regC28Field2, frcTxUnderflowInterruptEnable,
            frcRxDoneInterruptEnable, regC28Field6, regC28Field7, regC28Field9, regC28Field15, regC28Field16,
            frcPacketBufferStoredInterruptEnable, frcPacketBufferThresholdInterruptEnable, frcSeqTxDoneFlag,
            regC42Field2, frcSeqTxUnderflowFlag, frcSeqRxDoneFlag, regC42Field6, regC42Field7, regC42Field9,
            regC42Field15, regC42Field16, frcSeqPacketBufferStoredFlag, frcSeqPacketBufferThresholdFlag,
            frcSeqTxDoneInterruptEnable, regC43Field2, frcSeqTxUnderflowInterruptEnable, frcSeqRxDoneInterruptEnable,
            regC43Field6, regC43Field7, regC43Field9, regC43Field15, regC43Field16,
            frcSeqPacketBufferStoredInterruptEnable, frcSeqPacketBufferThresholdInterruptEnable, regC33Field3,
            frcPacketBufferThresholdEnable, frcRxStoreDisable, regC31Field3, regC31Field4, regC31Field5, regC31Field6,
            regC31Field7, regC31Field10;
        private IValueRegisterField regC3Field17, frcLengthShift, frcLengthOffset, frcLengthBits, regC4Field6,
            regC5Field1, regC5Field2, frcFrameLengthField, frcFixedLength, frcLengthFieldPosition, regC11Field1,
            regC19Field8, frcRxStoreOffset, frcPacketBufferThreshold, frcPacketBufferCount;
        private IEnumRegisterField<FRC_DynamicLengthMode> frcDynamicLengthMode;
        private IEnumRegisterField<FRC_BitOrder> frcLengthBitOrder;
        private IEnumRegisterField<Enumeration_H> regC19Field5, regC19Field6;
        private IEnumRegisterField<Enumeration_I> regC33Field2;
        private IEnumRegisterField<Enumeration_J> regC33Field4;
        private readonly IFlagRegisterField[] regC27Fields10To12 = new IFlagRegisterField[3], regC28Fields10To12 = new IFlagRegisterField[3],
            regC42Fields10To12 = new IFlagRegisterField[3], regC43Fields10To12 = new IFlagRegisterField[3];
        /// <summary>
        /// Four frame descriptors, one instance each.
        /// </summary>
        private readonly FRC_FrameDescriptor[] frcFrameDescriptors =
            { new FRC_FrameDescriptor(), new FRC_FrameDescriptor(), new FRC_FrameDescriptor(), new FRC_FrameDescriptor() };

        private FRC_RadioMode frcRadioMode;
        /// <summary>
        /// Indexed by FRC_RadioMode; the shown code writes only the RX and TX slots.
        /// </summary>
        private readonly int[] frcFrameByteCounts = new int[3];
        private const string FRC_RawControlRegisterName = "RAWCTRL";
        private int frcFrameLength;
        /// <summary>
        /// 48 bytes: the largest TX data length and the most bytes an RX frame can store.
        /// </summary>
        private readonly byte[] frcPacketBuffer = new byte[48];

        private sealed class FRC_FrameDescriptor
        {
            public IValueRegisterField C32Field2, C32Field3, C32Field6;
            public IFlagRegisterField C32Field4, C32Field5, C32Field7, C32Field8, C32Field9;
        }

        /// <summary>
        /// The values double as indexes into frcFrameByteCounts.
        /// </summary>
        private enum FRC_RadioMode
        {
            Idle = 0,
            RX = 1,
            TX = 2
        }

        private enum FRC_DynamicLengthMode
        {
            Disable = 0,
            SingleByte = 1,
            SingleByteMsb = 2,
            DualByteLsbFirst = 3,
            DualByteMsbFirst = 4,
            Infinite = 5,
            BlockError = 6
        }

        private enum FRC_BitOrder
        {
            Normal = 0,
            Reverse = 1
        }

        private enum Enumeration_H
        {
            Value0 = 0
        }

        private enum Enumeration_I
        {
            Disable = 0,
            Exclusive = 1
        }

        private enum Enumeration_J
        {
            Value0 = 0
        }
    }
}
