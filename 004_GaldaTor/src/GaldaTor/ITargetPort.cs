/*
 * Declares control of a target connection: opening, closing, pausing, resuming, text sends and
 * YModem file transfers.
 */
using System;

namespace GaldaTor
{
    public interface ITargetPort
    {
        void Initialize();
        void ClosePort();
        void OpenPort();
        void SendData(String TxData);
        void YModemSend(String FilePathName);
        void YModemReceive();
        void ShutDown();
        void Pause();
        void Continue();
        void Test(Int32 TestValue);
    }
}
