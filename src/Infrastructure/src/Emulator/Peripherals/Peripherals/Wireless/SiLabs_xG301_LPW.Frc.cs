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
            Array.Clear(packetBuffer);
            Array.Clear(WCnt);
            BcMode = FRC_RadioMode.Idle;
            FrameLength = 0;
        }

        private void FRC_OnRacStateChanged(RAC_State state)
        {
            BcMode = RAC_IsTxState(state) ? FRC_RadioMode.TX : RAC_IsRxState(state) ? FRC_RadioMode.RX : FRC_RadioMode.Idle;
            regC3Field2.Value = state == RAC_State.Tx;
            if(state != RAC_State.Tx)
            {
                WCnt[(int)FRC_RadioMode.TX] = 0;
            }
        }

        // Returns the frame to send (data + CRC), or null after raising TXUF when the configured length does not fit
        private byte[] FRC_AssembleTxFrame()
        {
            var crcLength = (int)crcWidth.Value + 1;
            var location = (int)regC10Field1.Value;
            int total;
            switch(regC4Field1.Value)
            {
                case Enumeration_F.SingleByte:
                case Enumeration_F.SingleByteMsb:
                case Enumeration_F.DualByteLsbFirst:
                case Enumeration_F.DualByteMsbFirst:
                    var dual = regC4Field1.Value == Enumeration_F.DualByteLsbFirst || regC4Field1.Value == Enumeration_F.DualByteMsbFirst;
                    uint raw = FRC_BufferByte(location);
                    if(regC4Field1.Value == Enumeration_F.DualByteLsbFirst)
                    {
                        raw |= (uint)FRC_BufferByte(location + 1) << 8;
                    }
                    else if(regC4Field1.Value == Enumeration_F.DualByteMsbFirst)
                    {
                        raw = raw << 8 | FRC_BufferByte(location + 1);
                    }
                    if(regC4Field2.Value == Enumeration_E.Reverse)
                    {
                        raw = FRC_ReverseBits(raw, dual ? 16 : 8);
                    }
                    raw >>= (int)regC4Field3.Value;
                    if(regC4Field5.Value != 0)
                    {
                        raw &= (1u << (int)regC4Field5.Value) - 1;
                    }
                    total = location + (int)raw + (int)regC4Field4.Value + 1 + (regC4Field7.Value ? 0 : crcLength);
                    break;
                default:
                    total = (int)regC9Field1.Value + 1 + crcLength;
                    break;
            }
            var dataLength = total - crcLength;
            if(dataLength < 1 || dataLength > packetBuffer.Length)
            {
                this.Log(LogLevel.Warning, "TX underflow: frame of {0} data bytes does not fit the packet buffer", dataLength);
                SetFlags(regC27Field4, regC42Field4);
                UpdateInterrupts();
                return null;
            }
            var frame = new byte[total];
            Array.Copy(packetBuffer, frame, dataLength);
            var crc = FRC_ComputeCrc(frame, dataLength, crcLength);
            for(var i = 0; i < crcLength; i++)
            {
                var shift = 8 * (crcByteReverse.Value ? crcLength - 1 - i : i);
                frame[dataLength + i] = (byte)(crc >> shift);
            }
            FrameLength = total;
            regC8Field1.Value = (ulong)total;
            WCnt[(int)FRC_RadioMode.TX] = total;
            return frame;
        }

        private void FRC_StoreRxFrame(byte[] frame)
        {
            regC3Field3.Value = true;
            WCnt[(int)FRC_RadioMode.RX] = frame.Length;
            if(!regC49Field4.Value)
            {
                var start = Math.Min((int)regC49Field1.Value, frame.Length);
                var count = Math.Min(packetBuffer.Length, frame.Length - start);
                Array.Clear(packetBuffer);
                Array.Copy(frame, start, packetBuffer, 0, count);
                regC50Field1.Value = (ulong)count;
                SetFlags(regC27Field21, regC42Field21);
                FRC_CheckPacketBufferThreshold();
            }
            FrameLength = frame.Length;
            regC8Field1.Value = (ulong)frame.Length;
        }

        private void FRC_EndRxFrame()
        {
            regC3Field3.Value = false;
            WCnt[(int)FRC_RadioMode.RX] = 0;
        }

        private void FRC_CheckPacketBufferThreshold()
        {
            if(regC49Field3.Value && regC50Field1.Value >= regC49Field2.Value)
            {
                SetFlags(regC27Field22, regC42Field22);
                UpdateInterrupts();
            }
        }

        private byte FRC_BufferByte(int index)
        {
            return index < packetBuffer.Length ? packetBuffer[index] : (byte)0;
        }

        private static uint FRC_ReverseBits(uint value, int width)
        {
            var result = 0u;
            for(var i = 0; i < width; i++)
            {
                result |= ((value >> i) & 1) << (width - 1 - i);
            }
            return result;
        }

        // 1: CRC-8 (0x07), 2: CRC-16/KERMIT, 3: CRC-24/BLE, 4: CRC-32/ISO-HDLC
        private static uint FRC_ComputeCrc(byte[] data, int length, int crcLength)
        {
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
            uint polynomial, crc, xorOut = 0;
            switch(crcLength)
            {
                case 2:
                    polynomial = 0x8408;
                    crc = 0;
                    break;
                case 3:
                    polynomial = 0xDA6000;
                    crc = FRC_ReverseBits(0x555555, 24);
                    break;
                default:
                    polynomial = 0xEDB88320;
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
            this.Log(LogLevel.Error, message);
        }

        private void DSSS1_UPDATE()
        {
            FRC_CheckPacketBufferThreshold();
        }

        private void DSSS1_PREAMBLE()
        {
            FRC_CheckPacketBufferThreshold();
        }

        private void WritePacketBuffer(int index, ulong value)
        {
            packetBuffer[index] = (byte)value;
        }

        private ulong ReadPacketBuffer(int index)
        {
            return packetBuffer[index];
        }

        private IFlagRegisterField regC3Field2, regC3Field3, regC3Field5, regC4Field7, regC20Field1, regC20Field2,
            regC20Field5, regC20Field6, regC20Field7, regC22Field1, regC22Field2, regC22Field3, regC22Field4, regC22Field5,
            regC22Field6, regC27Field1, regC27Field2, regC27Field4, regC27Field5, regC27Field6, regC27Field7, regC27Field9,
            regC27Field15, regC27Field16, regC27Field21, regC27Field22, regC28Field1, regC28Field2, regC28Field4,
            regC28Field5, regC28Field6, regC28Field7, regC28Field9, regC28Field15, regC28Field16, regC28Field21,
            regC28Field22, regC42Field1, regC42Field2, regC42Field4, regC42Field5, regC42Field6, regC42Field7, regC42Field9,
            regC42Field15, regC42Field16, regC42Field21, regC42Field22, regC43Field1, regC43Field2, regC43Field4,
            regC43Field5, regC43Field6, regC43Field7, regC43Field9, regC43Field15, regC43Field16, regC43Field21,
            regC43Field22, regC33Field3, regC49Field3, regC49Field4, regC31Field3, regC31Field4, regC31Field5, regC31Field6,
            regC31Field7, regC31Field10;
        private IValueRegisterField regC3Field17, regC4Field3, regC4Field4, regC4Field5, regC4Field6, regC5Field1,
            regC5Field2, regC8Field1, regC9Field1, regC10Field1, regC11Field1, regC19Field8, regC49Field1, regC49Field2,
            regC50Field1;
        private IEnumRegisterField<Enumeration_F> regC4Field1;
        private IEnumRegisterField<Enumeration_E> regC4Field2;
        private IEnumRegisterField<Enumeration_H> regC19Field5, regC19Field6;
        private IEnumRegisterField<Enumeration_I> regC33Field2;
        private IEnumRegisterField<Enumeration_J> regC33Field4;
        private readonly IFlagRegisterField[] regC27Fields10To12 = new IFlagRegisterField[3], regC28Fields10To12 = new IFlagRegisterField[3],
            regC42Fields10To12 = new IFlagRegisterField[3], regC43Fields10To12 = new IFlagRegisterField[3];
        private readonly FrcFrameDescriptor[] FRC_frameDescriptor =
            { new FrcFrameDescriptor(), new FrcFrameDescriptor(), new FrcFrameDescriptor(), new FrcFrameDescriptor() };

        private FRC_RadioMode BcMode;
        private readonly int[] WCnt = new int[3];
        private const string FRC_RegName = "RAWCTRL";
        private int FrameLength;
        private readonly byte[] packetBuffer = new byte[48];

        private sealed class FrcFrameDescriptor
        {
            public IValueRegisterField C32Field2, C32Field3, C32Field6;
            public IFlagRegisterField C32Field4, C32Field5, C32Field7, C32Field8, C32Field9;
        }

        private enum FRC_RadioMode
        {
            Idle = 0,
            RX = 1,
            TX = 2
        }

        private enum Enumeration_F
        {
            Disable = 0,
            SingleByte = 1,
            SingleByteMsb = 2,
            DualByteLsbFirst = 3,
            DualByteMsbFirst = 4,
            Infinite = 5,
            BlockError = 6
        }

        private enum Enumeration_E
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
