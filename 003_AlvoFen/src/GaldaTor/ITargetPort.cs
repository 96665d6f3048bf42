namespace GaldaTor
{ 
    /// <summary>
    ///  TALBEZO <--> port interface.  Only a few options needed to support data stream
    ///  to and from terminals.
    /// </summary>
    public interface ITargetPort
    {
        // For completeness only.
        void Initialize();

        // TALBEZO Real to "terminal" commands.
        void ClosePort();
        void OpenPort();

        // Send data to serial port driver.
        void SendData(string TxData);

        // Send and Receive commands for Y MODEM.
        void YModemSend(string FilePathName);
        void YModemReceive();


        // TALBEZO running startup and close asynchronous commands.
        void ShutDown();
        void Pause();
        void Continue();

        // Test only.
        void Test(int TestValue);
    }
}
