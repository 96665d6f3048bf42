namespace YModemFrame
{
    using System;

    /// <summary>
    /// Builds one frame in a fixed buffer by appending bytes in order (header, payload, zero
    /// padding, CRC), with each setter writing at the current end.
    /// </summary>
    internal class YModeFrame
    {
        private byte[] _Frame;
        private byte[] _CrcCalcBuffer;
        /// <summary>
        /// Next write position, which is also the frame length that Length reports.
        /// </summary>
        private int _InIndex = 0;
        /// <summary>
        /// Counts payload bytes only, not header or CRC bytes, so PadPayload knows how many zeros
        /// to add.
        /// </summary>
        private int _FrameCount = 0;
        private const int CRC_BUFFER_SIZE = 1000;

        public YModeFrame()
        {
            this._Frame = new byte[1050];
            this._CrcCalcBuffer = new byte[128];
        }

        public byte[] Frame {
            get {
                return this._Frame;
            }
        }

        public int Length {
            get {
                return this._InIndex;
            }
        }

        public void SetHeader(byte value)
        {
            this._Frame[this._InIndex++] = value;
        }

        public void SetFrame(byte value)
        {
            this._Frame[this._InIndex++] = value;
            this._FrameCount++;
        }

        public void PadPayload()
        {
            int i;

            // For example, 100 payload bytes lead to 28 zeros, so the payload fills 128 bytes.
            for (i = this._FrameCount; i < 128; i++)
            {
                this._Frame[this._InIndex++] = 0;
            }
        }

        public int SetCrc(byte value)
        {
            // Appends one CRC byte as given, without computing anything.
            this._Frame[this._InIndex++] = value;
            return this._InIndex;
        }

        public int SetCrc()
        {
            ushort checksum;
            byte lsb;
            byte msb;

            checksum = CalculateChecksum();
            lsb = (byte)(checksum & 0xff);
            msb = (byte)((checksum & 0xff00) >> 8);
            // High byte first, then low byte.
            this._Frame[this._InIndex++] = msb;
            this._Frame[this._InIndex++] = lsb;
            return this._InIndex;
        }

        public ushort CalculateChecksum()
        {
            YModem.CRC16CCITT crc;
            ushort cs;

            // The CRC covers 128 bytes from offset 3, so it expects three header bytes and a
            // padded payload to be written already.
            Buffer.BlockCopy(this._Frame, 3, this._CrcCalcBuffer, 0, 128);
            crc = new YModem.CRC16CCITT(YModem.CRC16CCITT.InitialCrcValue.Zeros);
            cs = crc.ComputeChecksum(this._CrcCalcBuffer);
            return cs;
        }
    }
}
