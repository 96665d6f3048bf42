using System;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO.Ports;
using GaldaTor;


namespace YModem
{
    public class NspPort : GaldaTor.ITargetPort
    {
        public YModem _YModemMod;
        private const int PADDING_BYTE = 0;
        private const byte END_OF_FILE_BYTE_TO_SEND = 0x04;

        YModem.PortType _PortType = YModem.PortType.Ethernet;

        public string _IpAddress;
        public int _Port;
        public string _YModemReceiveDirectory;
        IEventQueue _EventQueue;

        public NspPort(
            string IpAddress,
            int Port,
            IEventQueue EventQueue,
            string YModemReceiveDirectory)
        {
            _YModemReceiveDirectory = YModemReceiveDirectory;
            _IpAddress = IpAddress;
            _Port = Port;
            _EventQueue = EventQueue;
        }

        public void Initialize()
        {
            // XModem-1K over Ethernet, using the padding and end-of-file bytes from the constants
            // above. This port is passed in as the owner.
            _YModemMod = new YModem(
            YModem.Variants.XModem1K,
            _PortType,
            PADDING_BYTE,
            END_OF_FILE_BYTE_TO_SEND,
            _IpAddress,
            _Port,
            this);

            _YModemMod.Initialize();
            
            Console.WriteLine("***WespToWin*** Starting NspPort Worker Thread");
            ((EthernetPort)_YModemMod._TargetPort).SetArbiter(EthernetPort.ArbiterMode.DIRECT);
        }

        public void ClosePort()
        {
            Debug.Assert(false, "Call not supported");
        }

        public void OpenPort()
        {
            Debug.Assert(false, "Call not supported");
        }

        public void SendData(string TxData)
        {
            // Data sent before Initialize, or when Initialize failed, is dropped silently.
            if (_YModemMod != null)
            {
                _YModemMod.TargetPort.SendMessage(TxData);
            }
        }

        public void YModemSend(string FilePathName)
        {
            _YModemMod.SendFile(FilePathName);
        }

        public void YModemReceive()
        {
            Byte[] Tester;

            _YModemMod.YModemReceiveEthernet(out Tester);
        }

        public void ShutDown()
        {
            // The logout text must go out before the Ethernet port is shut down, since SendData
            // needs the port.
            LogoutKsuConnection();
            if (_YModemMod != null)
            {
                ((EthernetPort)_YModemMod._TargetPort).ShutDown();
            }
            // The queue's target port is released last, after the link is down, even when
            // Initialize never ran.
            _EventQueue.TargetPortRelease();
        }

        public void Pause()
        {
            // This function can no longer execute
            // since ports are being disposed.
        }

        public void Continue()
        {
            Debug.Assert(false, "Call not supported");
        }

        public void PortDataReceivedFunc(object sender, SerialDataReceivedEventArgs e)
        {
             int CharsToRead = 0;
             Byte[] Buffer = null;

            YModemPort.IYModemPort TargetPort = sender as YModemPort.IYModemPort;

            CharsToRead = TargetPort.BytesToRead;             

            // This is not ideal because we're doing a memory allocation for
            // every call of this func.  It would be better to have permanent
            // buffer location for this purpose.
            Buffer = new Byte[CharsToRead];

            // Can not call this function during a YModem transfer because
            // this function reads the data that is coming in!
            TargetPort.Read(Buffer, 0, CharsToRead);

            // Bytes above 0x7F are decoded as '?' by ASCII decoding.
            string ReadData = Encoding.ASCII.GetString(Buffer,0,CharsToRead);

             _EventQueue.Put(
                Source.TARGET, 
                ReadData);
        }

        public void Test(int TestValue)
        {
            // TestValue is ignored. Any call cancels the batch transfer.
            _YModemMod.CancelBatchFileTransfer();
        }

        // Recovery connections to the system sometimes get boost into a mode
        // like REM or readout mode.
        private void LogoutKsuConnection()
        {
            SendData("\r\n");
            SendData("REM");
            SendData("\r\n");
            // The pauses give the system time to act on REM before 9 is sent, and on 9 before the
            // port is closed.
            Thread.Sleep(500);
            SendData("9");
            SendData("\r\n");
            Thread.Sleep(500);
        }

    }
 }
