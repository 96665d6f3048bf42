/*
 * Lists the port operations an X-Modem or Y-Modem transfer needs: initializing and opening,
 * sending strings or byte ranges, discarding buffers, attaching or detaching a serial
 * data-received handler, and reading the bytes waiting.
 */
using System;
using System.IO.Ports;

namespace YModemPort
{
    /// <summary>
    ///  Objects that need to support X-Modem and Y-Modem port communications.
    /// </summary>
    public interface IYModemPort
    {      
        void Initialize();
        void SendMessage(string msg);
        void SendMessage(byte[] buffer, int offset, int count);

        void Write(string text);
        void Write(byte[] buffer, int offset, int count);

        bool IsOpen { get; }
        void Open();
        void DiscardInBuffer();
        void DiscardOutBuffer();

        void AttachCom(SerialDataReceivedEventHandler EventHandler);
        void DetachCom(SerialDataReceivedEventHandler EventHandler);

        int BytesToRead { get; }
        int Read(byte[] buffer, int offset, int count);


    }
}
