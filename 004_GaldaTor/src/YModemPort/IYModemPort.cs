/*
 * Declares the serial-port operations a YModem transfer uses: opening, writing text or byte
 * ranges, reading buffered bytes, clearing buffers and handling received data.
 */
using System;
using System.IO.Ports;

namespace YModemPort
{
    /// <summary>
    /// Interface to the serial port used for YModem file transfers.
    /// </summary>
    public interface IYModemPort
    {
        void Initialize();
        void SendMessage(String msg);
        void SendMessage(Byte[] buffer, Int32 offset, Int32 count);
        void Write(String text);
        void Write(Byte[] buffer, Int32 offset, Int32 count);
        Boolean IsOpen { get; }
        void Open();
        void DiscardInBuffer();
        void DiscardOutBuffer();
        /// <summary>
        /// Takes the standard System.IO.Ports handler type, so callers subscribe to and unsubscribe
        /// from data-received notifications.
        /// </summary>
        void AttachCom(SerialDataReceivedEventHandler EventHandler);
        void DetachCom(SerialDataReceivedEventHandler EventHandler);
        Int32 BytesToRead { get; }
        Int32 Read(Byte[] buffer, Int32 offset, Int32 count);
    }
}
