using System;
using YModem;

namespace YModemFrame
{
  // This class holds YModem Frame data.
  class YModeFrame
  {
    // Private Constants
    const int CRC_BUFFER_SIZE = 1000; // Leave room for overrun for now.
    // Private Variables
    byte [] _Frame;
    /// <summary>
    /// Holds the 128-byte payload copied out for the CRC.
    /// </summary>
    byte[] _CrcCalcBuffer;
    int _InIndex = 0;
    /// <summary>
    /// Counts only the payload bytes added through SetFrame. PadPayload fills from this count up to
    /// 128.
    /// </summary>
    int _FrameCount = 0;
    // Public Functions
    //-------------------------------------   
    public YModeFrame()
    {
      // 1050 bytes holds a 1024-byte payload plus 3 header bytes and 2 CRC bytes (1029), with room
      // to spare.
      _Frame = new byte[1050];
      _CrcCalcBuffer = new byte[128];
    }
    //-------------------------------------   
    // Public Properties
    public byte [] Frame
    {
       get
       {
         return _Frame;
       }
    }
    //-------------------------------------   
    public int Length
    {
       get
       {
         return _InIndex;
       }
     }
    //-------------------------------------   
    public void SetHeader(byte value)
    {
        // Header
        _Frame[_InIndex++] = value;
    }
    //-------------------------------------   
    public void SetFrame(byte value)
    {
        // Message Frame
        _Frame[_InIndex++] = value;
        _FrameCount += 1;
    }
    //-------------------------------------   
    public void PadPayload()
    {
        // Pad the payload with zeros
        for (int i = _FrameCount; i < 128; ++i)
        {
            // For example, with 100 payload bytes, 28 zeros are added. With 128 or more payload
            // bytes, nothing is added.
            _Frame[_InIndex++] = 0;
        }
    }
    //-------------------------------------   
    public int SetCrc(byte value)
    {
        // CRC
        _Frame[_InIndex++] = value;
        return _InIndex;
    }
    //-------------------------------------   
    public int SetCrc()
    {
        // CRC
        ushort crc = CalculateChecksum();

        byte lsb = (byte)(crc & 0x00FF);
        byte msb = (byte)((crc & 0xFF00) >> 8);

        // Byte Swap the CRC to match Target order
        _Frame[_InIndex++] = msb;
        _Frame[_InIndex++] = lsb;

        return _InIndex;
    }
    //-------------------------------------   
    public ushort CalculateChecksum()
    {
        // Isolate Payload with Fixed buffer for CRC cals
        Buffer.BlockCopy(_Frame, 3, _CrcCalcBuffer, 0, 128);

        // Calculate CRC
        CRC16CCITT CRC = new CRC16CCITT(CRC16CCITT.InitialCrcValue.Zeros);
        ushort Temp = CRC.ComputeChecksum(_CrcCalcBuffer);

        return Temp;
    }
  } // YModeFrame
} // namespace YModemFrame
