using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

using YModemPort;
using Stateless;

using TalbezoLogger;
using YModemFrame;


namespace YModem 
    {

    /// <summary>
    /// This class handles both directions. The state machine drives the block 0 header and the
    /// final empty header, and Receive and InnerYModemSend move the data blocks. Bytes from the
    /// port are handled according to CurrentState.
    /// </summary>
    public class YModem
        {
        #region Public member variables

        private const int RX_BUFFER_SIZE = 65535;  // Rx -Just Rebubber the data
        private const int PADDING_BYTE = 0;

        #endregion

        YModemStateMachine _YModemStateMachine;
        MemoryStream  _allDataReceivedBuffer;
        private TerminationReasonEnum _ReceiveResult;

        // Public Variables
        //------------------
        public YModemPort.IYModemPort _TargetPort;
        private string _FilePathName = null;
        public delegate void PacketReceivedEventHandler(YModem sender, byte[] packet, bool endOfFileDetected);

        private string _YModemReceiveFileLength;

        public NspPort _Parent;
        private PortType _PortType;

        #region Public member variables

        public enum Variants { XModemChecksum, XModemCRC, XModem1K };
        #endregion
        #region Other public members

        /// <summary>Amount of time the receiver will wait for the first packet following transmission of the file initiation (NAK or 'C'), in milliseconds.</summary>
        public int ReceiverFileInitiationRetryMillisec = 250;
        /// <summary>Number of file initiation retry attempts the receiver will make before the receive attempt is aborted.</summary>
        public int ReceiverFileInitiationMaxAttempts = 240;
        /// <summary>Allows recover from YMODEM CRC File Initiation did not occur</summary>
        public bool ReceiverFallBackAllowed = true;
        /// <summary>Amount of time the receiver will wait before initiating a new file receive transaction when it hasn't received a new packet.</summary>
        public int ReceiverTimeoutMillisec = 10000;
        /// <summary>Pretty self-explanatory.  After this number of retries, the file receive transaction will be aborted.</summary>
        public int ReceiverMaxConsecutiveRetries = 10;
        /// <summary>Number of cancellation bytes the receiver must receive to initiate an auto-cancel.  Set this value to 0 to disable receiver side cancel detection.</summary>
        public int NumCancellationBytesRequired { get { return _NumCancellationBytesRequired;} set {_NumCancellationBytesRequired = value;} } private int _NumCancellationBytesRequired=1;
        /// <summary>Number of cancellation bytes to send if we initiate an abort.</summary>
        public int NumCancellationBytesToSend {get { return _NumCancellationBytesToSend;}set {if (value >= 0) _NumCancellationBytesToSend = (value); else NumCancellationBytesToSend = (5);} } private int _NumCancellationBytesToSend=5;

        /// <summary>Maximum number of re-transmission attempts before the transmission is aborted.</summary>
        public int MaxSenderRetries = 10;
        /// <summary>Amount of time the sender will wait for a response from the receiver to a packet sent out, in milliseconds.</summary>
        public int SenderPacketRetryTimeoutMillisec = 15000;
        /// <summary>Prime the 'still alive' watchdog with this amount of time, in milliseconds.</summary>
        public int SendInactivityTimeoutMillisec = 60000;
        #endregion // Other public members

        #region XMODEM Constants
        public byte SOH = 0x01;
        public byte STX = 0x02;
        public byte ACK = 0x06;
        public byte NAK = 0x15;
        
        public byte C = 0x43;  
        public byte EOT = 0x04;

        public byte SUB = 0x1a;
        public byte CAN = 0x18;
        public byte EOF = 0x1a;
        #endregion

        #region Public Enums
        public enum PortType { Serial, Ethernet };

        public enum TerminationReasonEnum
            {
            TransferStillActiveNotTerminated,
            UserCancelled,
            EndOfFile,
            FileInitiationTimeout,
            CancelNotificationReceived,
            TooManyRetries,
            NoResponseFromReceiver
            };
        #endregion

        #region Private Enums
        /// <summary>Used by this class to determine what is going on at a given time.</summary>
        private enum States
            {Inactive,
             ReceiverFileInitiation,  ReceiverHeaderSearch,  ReceiverBlockNumSearch,  ReceiverBlockNumComplementSearch,  ReceiverDataBytesSearch,  ReceiverErrorCheckSearch,
             SenderAwaitingFileInitiation,  SenderPacketSent,  SenderAlertForPossibleCancellation,  SenderAwaitingEndOfFileConfirmation, 
             TbbSendBatchState_1};
        #endregion


        #region Private member variables

        private int _Packet1024NominalSize = 1024;
        private int _Packet128NominalSize = 128;

        private States CurrentState = States.Inactive;                        // Keep track of where we are in life.
        public TerminationReasonEnum _TerminationReason = TerminationReasonEnum.TransferStillActiveNotTerminated;    // Why are we here and what do we do now?
        private ManualResetEvent ReceiverUserBlock = new ManualResetEvent(false);      // Blocks the user's thread until the file transfer effort is complete.
        private int _NumCancellationBytesReceived = 0;                        // Keep tabs on the number of cancellation bytes received from the sender.
        private int _NumFileInitiationBytesSent = 0;                          // Keep track of how many times we've tried to initiate the file transfer session.
        private bool ValidPacketReceived = false;
        public int _ReceiverNumConsecutiveNAKSent = 0;                        // Keep track of how many consecutive NAKs we've sent, thereby automatically determining when we've reached the limit.
        private bool ExpectingFirstPacket = true;
        private byte BlockNumExpected = 0x01;
        private byte[] Remainder = new byte[0];                               // These are the rare bytes that get delivered by the serial port behind our backs.
        private int DataPacketNumBytesStored = 0;                             // Number of bytes currently stored in the packet under construction.
        private CRC16CCITT CRC = new CRC16CCITT(CRC16CCITT.InitialCrcValue.Zeros);  // CRC engine used by the ReceiverPacketBuilder routine when a packet is received.
        private bool Aborted = false;                                         // Indicates that the last transfer was stopped in its tracks.

        #endregion


        #region public YModem YModem

        /// <summary>
        /// This must run before SendFile, BatchReceive or CancelBatchFileTransfer, because they all
        /// fire the state machine created here.
        /// </summary>
        public void Initialize()
            {
            _YModemStateMachine = new YModemStateMachine(this);

            _YModemStateMachine.Initialize();
            }
        #endregion


        /// <summary>Cancels the file transfer in progress.</summary>
        public void CancelBatchFileTransfer()
            {
            // This will abort the file transfer if it is in progress
            CancelFileTransfer();

            _YModemStateMachine.Fire(YModemStateMachine.Trigger.Cancel);
            }
        public IYModemPort TargetPort 
            {
             get {return _TargetPort;} 
            }


        /// <summary>Sends a file using the YModem batch transfer protocol.</summary>
        public void SendFile(string FilePathName)
            {
            TalbezoLogger.LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "In YModem:SendFile() using: )", FilePathName, LogClass.LogType.CUSTOMER_SITE);
            // Store the file path name
            _FilePathName = FilePathName;

            TalbezoLogger.LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "YModem::SendFile:", _FilePathName, LogClass.LogType.CUSTOMER_SITE);

            // Fire the Local Arbitration switch to Outer YModem Send State
            _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmOuterTx_1);
            }

        /// <summary>Sends the final SOH packet</summary>
        private void FireFinalSohPacket()
        {
            _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmOuterTx_Fire_Final_SOH);
        }


        /// <summary>Sends final Packet</summary>
        private void SendFinalSOHPacket()
        {
            YModemFrame.YModeFrame YModeFrame = new YModeFrame();

            YModeFrame.SetHeader(SOH);
            YModeFrame.SetHeader(0);
            YModeFrame.SetHeader(0xFF);
            YModeFrame.PadPayload();

            int retVal = 0; // PadRemaining with 0x00

            retVal = YModeFrame.SetCrc(0);
            retVal = YModeFrame.SetCrc(0);

            // 133 bytes is 3 header bytes plus 128 data bytes plus 2 CRC bytes, one YMODEM block.
            Port.Write(YModeFrame.Frame, 0, 133);
        }



        /// <summary>
        /// The header block is SOH, block 0, complement 0xFF, the lowercased file name without its
        /// folder, 0x00, and the size in decimal ASCII. For example, "Log.BIN" with 3000 bytes
        /// gives "log.bin", 0x00, "3000".
        /// </summary>
        private void SendFileName(string FilePathName,int length)
        {
            string lenstring = Convert.ToString(length);

            YModemFrame.YModeFrame YModeFrame = new YModeFrame();

            YModeFrame.SetHeader(SOH);
            YModeFrame.SetHeader(0);
            YModeFrame.SetHeader(0xFF);

            //filename
            string lowerString = Path.GetFileName(FilePathName).ToLower();
            for (int i = 0; i < lowerString.Length; i++)
            {
               YModeFrame.SetFrame( (byte)lowerString[i]);
            }
            YModeFrame.SetFrame(0x00); 

            for (int i = 0; i < lenstring.Length; i++)
            {
                YModeFrame.SetFrame((byte) lenstring[i]);
            }

            YModeFrame.PadPayload();
            YModeFrame.SetCrc();
            Port.Write(YModeFrame.Frame, 0, YModeFrame.Length);
        }



        public void XferFile(string FilePathName)
            {
            TalbezoLogger.LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "IN function XferFile", "", LogClass.LogType.CUSTOMER_SITE);
       
            try
                {
                using FileStream FileIn = new FileStream(FilePathName, FileMode.Open, FileAccess.Read, FileShare.Read);
                using BinaryReader BinReader = new BinaryReader(FileIn);        // Reads a primitive data type as a specific set
                BinReader.BaseStream.Position = 0;
                // Convert.ToInt32 throws for files over int.MaxValue bytes. The exception is
                // caught below and logged, and the transfer is cancelled.
                int bytesInFile = Convert.ToInt32(FileIn.Length);


                // The whole file is read into memory before the first packet is sent.
                byte[] listToSend =BinReader.ReadBytes(bytesInFile);
                InnerYModemSend(listToSend);

                BinReader.Close();
                FileIn.Close();

                }
            catch (Exception ex)
                {
                LogException(MethodBase.GetCurrentMethod().Name);
               
                Debug.Assert(false, "File handling exception:", ex.Message);
                CancelBatchFileTransfer();
                }

            }

        /// <summary>Receiver to set up receiving file</summary>
        public void YModemReceiveEthernet(out byte[] ReceiveData)
            {
            MemoryStream ReceiveStream = new MemoryStream(RX_BUFFER_SIZE);

            //
            // Call actual protocol code
            //
            BatchReceive(ReceiveStream);

            // Copy over the bytes into the output array
            ReceiveStream.Seek(0, SeekOrigin.Begin);
            ReceiveData = new byte[ReceiveStream.Length];
            int count = ReceiveStream.Read(ReceiveData, 0, (int)ReceiveStream.Length);

            }

        /// <summary>Worker thread procedure to send the file - allowing the state machine to resume</summary>
        public void SendFileThreadProc()
            {
            try
                {
                XferFile(_FilePathName);
                
                }
            catch (Exception e3)
                {
                LogException(MethodBase.GetCurrentMethod().Name);

                Debug.Assert(false, "Ethernet Read thread exception", e3.Message);
                }
            finally
                {
               
                }
            }

        public void Port_DataReceivedYModemOuter(object sender, SerialDataReceivedEventArgs e)
            {
            Int32 NumBytes;
            Byte[] RxByteArray;
            YModemPort.IYModemPort port = sender as YModemPort.IYModemPort;


            NumBytes = port.BytesToRead;
            RxByteArray = new Byte[NumBytes];
            port.Read(RxByteArray, 0, NumBytes);

            // Convert to a string
            String DataReceived = System.Text.Encoding.ASCII.GetString(RxByteArray, 0, NumBytes);

            // Extract the data (bytes are placed randomly across packets) 
            if (DataReceived.Contains("get_data.smi"))
                {
                // Get the file name
                if (NumBytes <= 3)
                    return;
                // The scan starts at offset 3, skipping the header byte, the block number and the
                // complement. The name runs up to the first 0x00 and the length up to the next
                // one. For example, SOH 00 FF "a.bin" 00 "3000" 00 gives the name "a.bin" and the
                // length "3000".
                int ZeroIndex = Array.IndexOf<Byte>(RxByteArray, 0x00, 3, NumBytes - 3);
                if (ZeroIndex < 3)
                    return;
                int stringStartIndex = ZeroIndex + 1;
                string str = (String)System.Text.Encoding.ASCII.GetString(RxByteArray, 3, stringStartIndex - 3 - 1);

                // Get the file length
                if (stringStartIndex >= NumBytes)
                    return;
                ZeroIndex = Array.IndexOf<Byte>(RxByteArray, 0x00, stringStartIndex, NumBytes - stringStartIndex);
                if (ZeroIndex < stringStartIndex)
                    return;
                _YModemReceiveFileLength = (String)System.Text.Encoding.ASCII.GetString(RxByteArray, stringStartIndex, ZeroIndex - stringStartIndex);


                // Acknowledge the header and start receiving the file
                _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmState_2);
                }
            }

        public void Port_DataSendYModemOuter(object sender, SerialDataReceivedEventArgs e)
            {
            // Rx the available bytes
            Int32 NumBytes;
            Byte[] RxByteArray;
            YModemPort.IYModemPort port = sender as YModemPort.IYModemPort;

            NumBytes = port.BytesToRead;
            RxByteArray = new Byte[NumBytes];
            port.Read(RxByteArray, 0, NumBytes);
            String DataReceived = System.Text.Encoding.ASCII.GetString(RxByteArray, 0, NumBytes);


            //
            // at this piont operate as an BINARY YMODEM  to determine the Ready/C
            //
            // if Ack Received -> file Xfer Started


            //
            // Look for ACK
            //
            if (isContains(RxByteArray,0x06))
                {
                _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmOuterTx_Receive_ACK);
                }


            //
            // Look for C
            //
            else if (isContains(RxByteArray, 0x43))
                {

                TalbezoLogger.LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "Fire Event - from YModem::Port_DataSendYModemOuter ", "YmOuterTx_Receive_ACK",  LogClass.LogType.CUSTOMER_SITE);
                _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmOuterTx_Receive_C);
                }
            }

        bool isContains(byte[] recv,byte number)
            {
            foreach (byte b in recv)
                {
                if(b == number)
                    return true;
                }

            return false;
            }


        #region YMODEM FUNCTIONS
        YModem.TerminationReasonEnum BatchReceive(MemoryStream allDataReceivedBuffer = null)
            {
            _allDataReceivedBuffer = allDataReceivedBuffer;
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_RX_OUTER);

            _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmState_1);

            return _ReceiveResult;
            }

        private void SendByte(byte TestValue)
            {
            byte[] buf = new byte[1];

            buf[0] = TestValue;
            _TargetPort.Write(buf, 0, 1);

            }

        /// <summary>TEST</summary>
        public void Test(int TestValue)
            {
            SendByte(ACK);
            System.Threading.Thread.Sleep(250);


            SendByte(NAK);
            System.Threading.Thread.Sleep(250);

            SendByte(ACK);
            System.Threading.Thread.Sleep(250);

            SendByte(C);
            System.Threading.Thread.Sleep(250);

            SendByte(C);

            System.Threading.Thread.Sleep(1000);

            SendByte(ACK);
            System.Threading.Thread.Sleep(250);
            
            
            }
        /// <summary>Logs exceptions for this class</summary>
        private void LogException(string MethodName)
            {
            string LogHeader = string.Format("!!! Error - {0} Exception: ", MethodBase.GetCurrentMethod().DeclaringType.Name);
            LogClass.LogFile(LogClass.LogFilter.LEVEL_1, LogHeader, MethodName, LogClass.LogType.CUSTOMER_SITE);
            }

        public void Idle()
            {
            Console.WriteLine("!!!!!!!! in YModem Idle");
            }



        
        public void Cancel()
            {
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.DIRECT);

            _YModemStateMachine.Fire(YModemStateMachine.Trigger.Idle);

            Console.WriteLine("!!!!!!!! Cancelling YModem transaction");
            }

        /// <summary>
        /// The C asks the sender for the block 0 header. The header is parsed in
        /// Port_DataReceivedYModemOuter.
        /// </summary>
        public void YmState_1()
            {
            // Wait for first block sequence
            Port.Write(new byte[] {C}, 0, 1);

             // Spec says that this is the only spot this can be recieved
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5,"YMState_1", "", LogClass.LogType.CUSTOMER_SITE);

            LogClass.LogFile(LogClass.LogFilter.LEVEL_5,"Pre m_SohLock.WaitOne()", "", LogClass.LogType.CUSTOMER_SITE);
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5,"Post m_SohLock.WaitOne()", "", LogClass.LogType.CUSTOMER_SITE);


            }
        /// <summary>
        /// Receive blocks until the file is done, so it runs on its own thread and this state
        /// callback can return.
        /// </summary>
        public void YmState_2()
            {
            // Fire a file receive callback to the app 
            Port.Write(new byte[] {ACK}, 0, 1);


            // Move the network to Inner YMODEM
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_RX_INNER);

            _ReceiveFileThread = new Thread(ReceiveFileThreadProc);
            _ReceiveFileThread.Name = "YModem ReceiveFile Thread";
            _ReceiveFileThread.Start();
            }

        /// <summary>Worker thread procedure to receive the file - allowing the state machine to resume</summary>
        public void ReceiveFileThreadProc()
            {
            try
                {
                LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "Pre Ymodem Receive Call", "", LogClass.LogType.CUSTOMER_SITE);
                /************************************/
                _ReceiveResult = Receive(_allDataReceivedBuffer);
                /************************************/

                //
                // If successful Write out the captured data do a file
                //
                if (_ReceiveResult == YModem.TerminationReasonEnum.EndOfFile)
                    {
                    LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "Post Ymodem Receive Call", "", LogClass.LogType.CUSTOMER_SITE);

                    _allDataReceivedBuffer.Seek(0, SeekOrigin.Begin);

                    var buffer = new byte[_allDataReceivedBuffer.Length];     // set this to length you want to read

                    _allDataReceivedBuffer.Read(buffer, 0, (int)_allDataReceivedBuffer.Length);

                    // Convert.ToInt32 gives 0 for a null string and throws on text that is not a
                    // number. For example, a header of "3000" with three 1024-byte packets
                    // received writes 3000 of the 3072 bytes.
                    int fileLength = Convert.ToInt32(_YModemReceiveFileLength);
                    if (fileLength < 0 || fileLength > buffer.Length)
                        throw new InvalidDataException("File length in header does not match the data received");
                    
                    // File.Create replaces any existing file at that path.
                    using (FileStream FileStream = System.IO.File.Create(_Parent._YModemReceiveDirectory))
                        {
                        // Write out the data - but only the number of bytes indicated in the file length
                        FileStream.Write(buffer, 0, fileLength);
                        FileStream.Close();
                        }

                    // Indicate OK to complete the transfer
                    _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmState_3);
                    }

                                else
                                    Debug.Assert(false, "Inner YModem Receive Failure: ", _ReceiveResult.ToString());
                        }
                    catch (Exception e3)
                        {
                        LogException(MethodBase.GetCurrentMethod().Name);

                        Debug.Assert(false, "Ethernet Receive thread exception", e3.Message);
                        }
                    finally
                        {
                       
                        }

                    }

        /// <summary>
        /// Together with YmState_4 and YmState_5, this answers the end of the batch with ACK, C and
        /// then ACK.
        /// </summary>
        public void YmState_3()
            {
            // Move the network back to Outer YMODEM
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_RX_OUTER);

            // Indicate we got the file and are ready to shut down by sending ACK
            Port.Write(new byte[] {ACK}, 0, 1);

            // Send a 'C' (the ready byte)
            _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmState_4);
            }

        public void YmState_4()
            {
            // Send a 'C' (the ready byte)
            Port.Write(new byte[] {C}, 0, 1);

            // Wait for a response
            _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmState_5);

            }

        public void YmState_5()
            {
            // Got a file - indicate that we are done and ready to roll again via ACK
            Port.Write(new byte[] {ACK}, 0, 1);

            // Restore arbitration
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.DIRECT);

            // End of the big fat session
            _YModemStateMachine.Fire(YModemStateMachine.Trigger.Idle);

            }

        public void YmOuterTx_1()
            {
            TalbezoLogger.LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "In State Proc: ", "YmOuterTx_1()", LogClass.LogType.CUSTOMER_SITE);
            // Arbitrate
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_TX_OUTER);
            }


        /// <summary>Sends File Name and File Length - Sender / Receiver Yes-No(C/NAK) </summary>
        public void YmOuterTx_2()
        {
            TalbezoLogger.LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "In State Proc: ", "YmOuterTx_2()", LogClass.LogType.CUSTOMER_SITE);

            try
            {
                FileInfo fInfo = new FileInfo(_FilePathName);

                // Convert.ToInt32 throws for files over int.MaxValue bytes. The exception is
                // caught below and the transfer is cancelled.
                int length = Convert.ToInt32(fInfo.Length);

                // Start of Transmission - send file name and other info

              
                SendFileName(_FilePathName, length);

            }
            catch(Exception ex)
            {
                LogException(System.Reflection.MethodBase.GetCurrentMethod().Name);

                Debug.Assert(false, "File handling exception:", ex.Message);
                CancelBatchFileTransfer();
            }
        }



        
        public void YmOuterTx_2a()
            {
            TalbezoLogger.LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "In State Proc: ", "YmOuterTx_2a()", LogClass.LogType.CUSTOMER_SITE);

            Console.WriteLine("!!!!!!!! in YmOuterTx_2a");
            }

        public void YmOuterTx_2b()
        {
            TalbezoLogger.LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "IN function YmOuterTx_2b()", "", LogClass.LogType.CUSTOMER_SITE);


            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_TX_INNER); // Set up for inner YMODEM file transfer

            //
            // Create a thread to sending I/O operations
            //
            _SendFileThread = new Thread(SendFileThreadProc);
            _SendFileThread.Name = "YModem SendFile Thread";

            _SendFileThread.Start();
            TalbezoLogger.LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "EXITING function YmOuterTx_2b()", "", LogClass.LogType.CUSTOMER_SITE);
            }

        public void YmOuterTx_5()
            {
            // Set up for outer file transfer again 
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_TX_OUTER); 

            // Send the final (empty) header packet to end the batch
            SendFinalSOHPacket();
            }


        /// <summary>Cleans Up Transaction  Sender / Receiver Yes-No(C/NAK) </summary>
        public void YmOuterTx_6()
            {
            // Restore Arbitration to Main Yomdem
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.DIRECT);

            Thread.Sleep(2000);

            _YModemStateMachine.Fire(YModemStateMachine.Trigger.Idle);
            Console.WriteLine("!!!!!!!! in YmOuterTx_6");
            }



        #endregion

        #region XMODEM V2.0 DECLARATIONS, CONSTANTS AND DELEGATES
        // Threads
        Thread _ReceiveFileThread = null;
        Thread _SendFileThread = null;

        // Port in use and receive state
        public YModemPort.IYModemPort Port;
        private MemoryStream AllDataReceivedBuffer;
        private byte FileInitiationByteToSend;
        private PacketReceivedEventHandler _PacketReceived;

        //Watchdogs
        System.Threading.Timer ReceiverFileInitiationTimer;
        System.Threading.Timer ReceiverNAKWatchdog;
        int ExpectedDataPacketSize;

        // Receiver specific
        byte BlockNumReceived;
        byte BlockNumComplementCandidateReceived;
        byte[] BytesToParse;
        byte[] DataPacketReceived;
        byte[] ErrorCheck;            // Either a 2-byte CRC or 1-byte checksum isn't known until we see the error check buffer fill up

        // Sender specific
        System.Threading.Timer SenderPacketResponseWatchdog;

        System.Threading.Timer ReceiverStillAliveWatchdog;
        ManualResetEvent WaitForResponseFromReceiver = new ManualResetEvent(false);                 // Causes the sender task to wait until the timeout or receiver responds.
        bool TerminateSend = false;         // Set true if the send process should abort the moment when it's able to do so.
        int NumUserDataBytesAddedToCurrentPacket = 0;
        byte[] SenderDataPacketMasterTemplate;
        byte _BlockNumToSend = 0x01;
        int _TotalUserDataBytesPacketized = 0, _TotalUserDataBytesSent = 0;
        bool SenderInitialized = false;     // Flag to stop user from applying AddToOutboundPacket without first initializing the send session.
        bool PacketSuccessfullySent = false;
        int _SenderConsecutiveRetryAttempts = 0;
        byte[] DataPacketToSend;
        bool EndOfFileAcknowledgementReceived = false;

        public byte PaddingByte, EndOfFileByteToSend;


        #endregion

        #region Public YModem Functions - Constructors, Properties, User Serial Port Access
        #region Constructor

        public YModem(Variants variant, PortType VelvalioPortType = PortType.Ethernet, byte paddingByte = 0x1a, byte endOfFileByteToSend = 0x04,
                                        String IpAddress = "", int IpPort = 0, NspPort Parent= null)
            {
            Debug.Assert(Parent != null, "Null parent can not be passed to YModemMod");
            
            _Parent = Parent;


            // Initialize the protocol
            _PortType = VelvalioPortType;
            PaddingByte = paddingByte;
            EndOfFileByteToSend = endOfFileByteToSend;

            // Only an EthernetPort is ever created here. The casts to EthernetPort elsewhere rely
            // on this.
            if (_PortType == PortType.Serial)
                {
                Debug.Assert(false, "Call Not Supported");
                }
            // Setup based on user selection
            else
                {
                _TargetPort = new EthernetPort(this, IpAddress, IpPort);
                _TargetPort.Initialize();
                }

            Port = _TargetPort;

            Variant = variant;
            }
        #endregion Constructor

        #region Cancel file transfer
        /// <summary>Cancels the file transfer in progress.</summary>
        private void CancelFileTransfer()
            {
            Abort();
            // Abort runs first, so the state is Inactive before the CAN bytes go out. The loop
            // sends _NumCancellationBytesToSend bytes, 5 by default, and sends none for 0.
            for (int i = 1; i <= _NumCancellationBytesToSend; i++) Port.Write(new byte[1] { CAN }, 0, 1);
            _TerminationReason = TerminationReasonEnum.UserCancelled;
            }
        #endregion

        #region Variant
        /// <summary>This member is used to select the YMODEM variant to use.</summary>
        public Variants Variant
            {
            set
                {
                _Variant = value;

                DefineDataPacketTemplate();
                }
            get { return _Variant;}
            }
        private Variants _Variant;
        #endregion

        #region TerminationReason
        /// <summary>This member is used to determine why a transfer terminated.  This is useful to determine if transmission was successful (termination reason = 'EndOfFile'), or if the transfer was aborted (all other codes).</summary>
        public TerminationReasonEnum TerminationReason { get { return _TerminationReason; } }
        #endregion

        #endregion // Public YModem Functions

        #region Public YModem Functions - Receiver
        #region _PacketReceived Event

        public event PacketReceivedEventHandler PacketReceived
            {
            add
                {
                PacketReceivedEventHandler oldHandler;
                PacketReceivedEventHandler currentHandler = _PacketReceived;
                PacketReceivedEventHandler newHandler;
                do
                    {
                    oldHandler = currentHandler;
                    newHandler = (PacketReceivedEventHandler)Delegate.Combine(oldHandler, value);
                    // If another thread changes the delegate between the read and the exchange,
                    // CompareExchange returns the newer value and the combine is retried on it.
                    currentHandler = System.Threading.Interlocked.CompareExchange<PacketReceivedEventHandler>(ref _PacketReceived, newHandler, oldHandler);
                    } while (currentHandler != oldHandler);
                }
            remove
                {
                PacketReceivedEventHandler oldHandler;
                PacketReceivedEventHandler currentHandler = _PacketReceived;
                PacketReceivedEventHandler newHandler;

                do
                    {
                    oldHandler = currentHandler;
                    newHandler = (PacketReceivedEventHandler)Delegate.Remove(oldHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<PacketReceivedEventHandler>(ref _PacketReceived, newHandler, oldHandler);
                    } while (currentHandler != oldHandler);
                }
            }


        #endregion
        #region NumCancellationBytesReceived
        /// <summary>Number of consecutive cancellation bytes received so far.</summary>
        public int NumCancellationBytesReceived { get {return _NumCancellationBytesReceived;}}
        #endregion

        #region Receive
        // Version 2.0 Changes:
        // - CRC16 implemented
        // - Revamped all code -> switched from synchronous receive to asynchronous handler-driven method to eliminate waiting for data
        // - auto-fallback from XModem
        // - auto-abort upon receiving required number (user defined) of 'cancel' bytes (0x18).

        /// <summary>This member is used to initialize the YMODEM library and commence the receive operation.  This will ready the user's serial port, and goose the sender into transmission.  This implementation is fully asynchronous.  This call will block the user's WorkerThread while receiving and/or transmitting data.  When the entire file has been received, this call will return the termination reason to the user.</summary>
        public TerminationReasonEnum Receive(MemoryStream allDataReceivedBuffer=null)
            {
            _TerminationReason = TerminationReasonEnum.TransferStillActiveNotTerminated;

            Aborted = false;
            BlockNumExpected = 0x01;
            _NumFileInitiationBytesSent = 0;
            _NumCancellationBytesReceived = 0;
            Remainder = new byte[0];
            DataPacketNumBytesStored = 0;
            ExpectingFirstPacket = true;
            ValidPacketReceived = false;
            // The checksum variant asks for the file with NAK, and every other variant asks with
            // C.
            if (_Variant == Variants.XModemChecksum) FileInitiationByteToSend = NAK; else FileInitiationByteToSend = C; // Choose based on variant


            //
            // Move to Ready to RX state
            //
            CurrentState = States.ReceiverFileInitiation;

            // Stale bytes are discarded so they cannot be parsed as the first packet.
            if (!Port.IsOpen) Port.Open();
            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();

            // To be able to fall back if we receive CRC file initiation failure from sender
            AllDataReceivedBuffer = allDataReceivedBuffer;

            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_RX_INNER);
            Console.WriteLine("\n%%% YModemMod Ethernet Receive's Read Attach");



            // A due time of 0 sends the first initiation byte at once, then one every
            // ReceiverFileInitiationRetryMillisec until data arrives.
            if (ReceiverFileInitiationTimer == null) ReceiverFileInitiationTimer = new System.Threading.Timer(ReceiverFileInitiationRoutine, null, 0, ReceiverFileInitiationRetryMillisec);
            else ReceiverFileInitiationTimer.Change(0, ReceiverFileInitiationRetryMillisec);


            // The event is cleared before waiting so a Set left over from an earlier transfer
            // cannot release this call early. It is cleared again afterwards so the next call
            // starts blocked.
            ReceiverUserBlock.Reset();     // Blocks the user's thread until the file transfer effort is complete.

            ReceiverUserBlock.WaitOne();
            ReceiverUserBlock.Reset();     // Blocks the user's thread until the file transfer effort is complete.


            return TerminationReason;
            }

        /// <summary>Sequences the initiation of the file receive transaction.</summary>
        private void ReceiverFileInitiationRoutine(object notUsed)
            {
            Port.Write(new byte[] { FileInitiationByteToSend }, 0, 1);
            NumFileInitiationBytesSent += 1;
            }
        #endregion

        #region NumFileInitiationBytesSent
        /// <summary>Number of bytes we've sent to the remote to initiate a file transfer.  This property is set internally.  It is read-only in the public section.</summary>
        public int NumFileInitiationBytesSent
            {
            get { return _NumFileInitiationBytesSent;}
            private set
                {

                _NumFileInitiationBytesSent = value;

                // The limit is passed on send number ReceiverFileInitiationMaxAttempts + 1. With
                // the defaults, 241 sends of 250 ms each take about 60 s before the receiver falls
                // back from C to NAK, and about the same again before FileInitiationTimeout.
                if (_NumFileInitiationBytesSent > ReceiverFileInitiationMaxAttempts)
                    {
                    if (FileInitiationByteToSend == C && ReceiverFallBackAllowed)
                        {

                        FileInitiationByteToSend = NAK;
                        Variant = Variants.XModemChecksum;
                        _NumFileInitiationBytesSent = 0;

                        }
                    else
                        {
                        Abort();
                        _TerminationReason = TerminationReasonEnum.FileInitiationTimeout;
                        ReceiverUserBlock.Set();    // If receiver is waiting in receive mode, unlock the block and exit.  If receiver is not waiting, then enable Receive procedure to exit as soon as it can.
                    }

                
                    }
                }
            }
        #endregion

        #region Port_DataReceived
        /// <summary>Assists in the process of collecting packets.</summary>
        public void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
            {


            Int32 NumBytes;
            Byte[] RxByteArray;
            YModemPort.IYModemPort port = sender as YModemPort.IYModemPort;

            if (port == null)
            {
                SerialPort SerialPortTmp = sender as SerialPort;
                NumBytes = SerialPortTmp.BytesToRead;
                RxByteArray = new Byte[NumBytes];
                SerialPortTmp.Read(RxByteArray, 0, NumBytes);
            }
            else
            {

                port = sender as YModemPort.IYModemPort;
                NumBytes = port.BytesToRead;
                RxByteArray = new Byte[NumBytes];
                port.Read(RxByteArray, 0, NumBytes);

                // Convert to a string
                String DataReceived = System.Text.Encoding.ASCII.GetString(RxByteArray, 0, NumBytes);

                StringBuilder sb = new StringBuilder(RxByteArray.Length * 2);

                foreach (byte aByte in RxByteArray)
                {
                    sb.AppendFormat("{0:x2}", aByte);
                    sb.AppendFormat(" ");
                }
                string aStr1 = sb.ToString();

                LogClass.LogFile(LogClass.LogFilter.LEVEL_5, DataReceived, "", LogClass.LogType.CUSTOMER_SITE);
                LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "\n", "", LogClass.LogType.CUSTOMER_SITE);
                LogClass.LogFile(LogClass.LogFilter.LEVEL_5, aStr1, "", LogClass.LogType.CUSTOMER_SITE);
                LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "---------------------------------------------------------------------------------------------------------------------------------------------------\n\n", "", LogClass.LogType.CUSTOMER_SITE);
            }

                // Extract the data (bytes are placed randomly across packets) 
                if (NumBytes > 0)
                {
                    switch (CurrentState)
                    {
                        // The first bytes stop the initiation timer and start the NAK watchdog.
                        // They are then parsed at once in header search rather than thrown away.
                        case States.ReceiverFileInitiation:
                            // Stop initiation attempts
                            if (ReceiverFileInitiationTimer != null) ReceiverFileInitiationTimer.Change(-1, -1);

                            // Reset NAK watchdog
                            if (ReceiverNAKWatchdog == null) ReceiverNAKWatchdog = new System.Threading.Timer(NAKNag, null, ReceiverTimeoutMillisec, ReceiverTimeoutMillisec);
                            else ReceiverNAKWatchdog.Change(ReceiverTimeoutMillisec, ReceiverTimeoutMillisec);

                            // Ready for receiving now
                            CurrentState = States.ReceiverHeaderSearch;

                            ReceiverPacketBuilder(RxByteArray);
                            break;                      // Yes.  We're doing this intentionally to process the data bytes right away instead of waiting until the next one comes in.
                        case States.ReceiverHeaderSearch:
                        case States.ReceiverBlockNumSearch:
                        case States.ReceiverBlockNumComplementSearch:
                        case States.ReceiverDataBytesSearch:
                        case States.ReceiverErrorCheckSearch:
                            ResetNAKWatchdog();
                            ReceiverPacketBuilder(RxByteArray);
                            break;
                        case States.SenderAwaitingFileInitiation:
                            ResetReceiverStillAliveWatchdog();

                            if (DetectCancellation(RxByteArray)) break;
                            // A C seen while in the checksum variant moves the sender to 1K. A NAK
                            // forces the checksum variant and wins over C, because it is checked
                            // second. Setting Variant also rebuilds the padding template.
                            if (Array.IndexOf(RxByteArray, C) > -1 || Array.IndexOf(RxByteArray, NAK) > -1)
                            {
                                if (_Variant == Variants.XModemChecksum && Array.IndexOf(RxByteArray, C) > -1) Variant = Variants.XModem1K;   // -> fall back to XModem 1K transfer
                                if (Array.IndexOf(RxByteArray, NAK) > -1) Variant = Variants.XModemChecksum; // -> fall back to XModem transfer
                                CurrentState = States.SenderAlertForPossibleCancellation;
                                WaitForResponseFromReceiver.Set();
                            }

                            break;
                        case States.SenderPacketSent:

                            ResetReceiverStillAliveWatchdog();

                            if (DetectCancellation(RxByteArray)) break;
                            // ACK is checked before NAK, so a chunk that contains both counts as
                            // an ACK. _BlockNumToSend is a byte and wraps from 255 to 0.
                            if (Array.IndexOf(RxByteArray, ACK) > -1)
                            {
                                ResetSenderPacketResponseWatchdog();
                                _SenderConsecutiveRetryAttempts = 0;
                                PacketSuccessfullySent = true;
                                _BlockNumToSend++;
                                WaitForResponseFromReceiver.Set();
                            }
                            else if (Array.IndexOf(RxByteArray, NAK) > -1)
                            {
                                ResetSenderPacketResponseWatchdog();
                                _SenderConsecutiveRetryAttempts++;
                                WaitForResponseFromReceiver.Set();
                            }

                            break;
                        case States.SenderAlertForPossibleCancellation:
         
                            ResetReceiverStillAliveWatchdog();
                            DetectCancellation(RxByteArray);
                            break;
                        case States.SenderAwaitingEndOfFileConfirmation:
           
                            ResetReceiverStillAliveWatchdog();

                            if (DetectCancellation(RxByteArray)) break;
                            // A NAK in reply to the first EOT is answered with a second EOT. After
                            // that, the next bytes received trigger the final empty header packet.
                            if (Array.IndexOf(RxByteArray, NAK) > -1)
                            {
                                EndOfFileAcknowledgementReceived = true;
                                Port.Write(new byte[1] { EOT }, 0, 1);


                                CurrentState = States.TbbSendBatchState_1;
                            }
                            break;
                        case States.TbbSendBatchState_1:
                            // This sleep holds up the data-received handler for 250 ms before the
                            // final header packet is sent.
                            Thread.Sleep(250);

                            FireFinalSohPacket();
                            CurrentState = States.TbbSendBatchState_1;
                            Abort();
                            break;
                        default:

                            Debug.Assert(false, "This YModem state is not handled");
                            break;
                    }
                }
            }

        #endregion

        #region Receiver Watchdogs

        private void ResetNAKWatchdog()
            {
            if (ReceiverNAKWatchdog != null) ReceiverNAKWatchdog.Change(ReceiverTimeoutMillisec, ReceiverTimeoutMillisec);
            // Any incoming data clears the NAK count, including data that does not yet complete a
            // packet.
            ReceiverNumConsecutiveNAKSent = 0;
            }
        /// <summary>
        /// This fires every ReceiverTimeoutMillisec while no data arrives. With the defaults, 10
        /// unanswered 10-second periods, about 100 s in total, end the receive with TooManyRetries.
        /// </summary>
        private void NAKNag(object notUsed)
            {
            SendNAK();
            }
        private void SendNAK()
            {
            Port.Write(new byte[1] { NAK }, 0, 1);
            ReceiverNumConsecutiveNAKSent += 1;
            }
        private void SendACK()
            {
            Port.Write(new byte[1] { ACK }, 0, 1);
            ReceiverNumConsecutiveNAKSent = 0;
            }

        /// <summary>Number of consecutive NAKs sent.  Reaching the retry limit aborts the receive.</summary>
        public int ReceiverNumConsecutiveNAKSent
            {
            get { return _ReceiverNumConsecutiveNAKSent; }
            // Every NAK increment must go through this property rather than the field, because the
            // limit check runs only here. SendACK and any received data set the count back to 0.
            set
                {
                _ReceiverNumConsecutiveNAKSent = value;
                if (_ReceiverNumConsecutiveNAKSent >= ReceiverMaxConsecutiveRetries)
                    {
                    Abort();
                    _TerminationReason = TerminationReasonEnum.TooManyRetries;
                    ReceiverUserBlock.Set();
                    }
                }
            }
        #endregion

        #region ReceiverPacketBuilder
        /// <summary>Handles the YMODEM receive protocol on a byte-by-byte basis.  Invoked by the Port_DataReceived event handler.  It builds one packet at a time.  Upon receipt of a valid packet, it is assembled into the output buffer.</summary>
        private void ReceiverPacketBuilder(byte[] freshBytes)
            {
            int LoopControl;
            int NewBlockNumber, NumBytesInThisExtraction;
            int HeaderByteIndex, NumBytesThisTimeT;

            // Don't do anything in the event of silly input (e.g. freshBytes.Length == 0)
            if (freshBytes.Length == 0) return;

            // Assemble a barrel-full of bytes for processing
            if (Remainder.Length > 0 && CurrentState == States.ReceiverHeaderSearch)
                BytesToParse = CombineArrays(Remainder, freshBytes);
            else
                BytesToParse = freshBytes;

            // Build packets from bytes
            LoopControl = 0;
            // NewBlockNumber restarts at 0 on every call. A packet split across chunks therefore
            // goes on reading from the start of the next chunk, and its field state is kept in
            // CurrentState, DataPacketNumBytesStored and ErrorCheck.
            NewBlockNumber = 0;
            // LoopControl is where the header scan resumes and NewBlockNumber is the read position
            // for the fields after the header. The loop ends when either one reaches the end of
            // the chunk.
            while (NewBlockNumber < BytesToParse.Length && LoopControl < BytesToParse.Length)
                { 
                //
                // Packet header search - looking for SOH or STX
                //
                if (CurrentState == States.ReceiverHeaderSearch)
                    {
                    // Remainder is already part of BytesToParse at this point. It is cleared so it
                    // is not added twice. It survives only when a chunk ends right after a failed
                    // complement check.
                    if (Remainder.Length > 0)
                        Remainder = new byte[0];

                    // EOT represents the end of output file data
                    // any other bytes besides SOH/STX/CONTROLC is illegal
                    if (BytesToParse[LoopControl] == EOT || 
                        (BytesToParse[LoopControl] == EOF) )
                        {
                        switch(_PortType)
                            {
                            case PortType.Ethernet:
                                SendNAK();
                                break;
                            case PortType.Serial:
                                SendACK();
                                break;
                            default:
                                Debug.Assert(false,"Unhandled type: ",_PortType.ToString());
                                break;
                            }
                
               
                        Abort();
                        // The reason must be set before ReceiverUserBlock.Set, because Receive
                        // returns TerminationReason as soon as it wakes.
                        _TerminationReason = TerminationReasonEnum.EndOfFile;

                        // Send out the last packet's worth of bytes to an interested user.
                        if (_PacketReceived != null && ValidPacketReceived && DataPacketReceived != null && DataPacketReceived.Length > 0) _PacketReceived(this, DataPacketReceived, true);

                        // Invoke the receiver end user block - fixes blocking user called Receive() method
                        ReceiverUserBlock.Set();
                        return;
                        }
                    // A packet is reported to handlers only when the next header search begins.
                    // The last packet is reported from the EOT branch with endOfFileDetected set
                    // to true. Clearing ValidPacketReceived ensures each packet is reported once.
                    if (_PacketReceived != null && ValidPacketReceived && DataPacketReceived != null && DataPacketReceived.Length > 0) _PacketReceived(this, DataPacketReceived, false);
                    ValidPacketReceived = false;

                    // Detect auto-cancel - 0x18 for N times in a row optionally terminates transmission
                    if (_NumCancellationBytesRequired > 0)
                        {
                        // CAN bytes are counted only while they are consecutive, and any other
                        // header-position byte resets the count. With the default of 1, a single
                        // CAN cancels. Skipped CAN bytes advance only LoopControl.
                        if (BytesToParse[LoopControl] == CAN)
                            {
                            _NumCancellationBytesReceived++;
                            if (_NumCancellationBytesReceived >= _NumCancellationBytesRequired)
                                {
                                Abort();
                                _TerminationReason = TerminationReasonEnum.CancelNotificationReceived;
                                ReceiverUserBlock.Set();    // Unlocks the blocked user's thread, if the Receive(...) method has already been called by the user.

                                return;
                                }
                            LoopControl++;
                            continue;
                            }
                        else _NumCancellationBytesReceived = 0;
                        }


                    // Determines Header Byte position (index location) in data.
                    if (_Variant == Variants.XModemChecksum ||
                       _Variant == Variants.XModemCRC)
                        {
                        // Bytes before the first SOH are skipped. If the chunk has no SOH, the
                        // rest of it is dropped.
                        HeaderByteIndex = Array.IndexOf(BytesToParse, SOH, LoopControl);

                        // this should not happen
                        if (HeaderByteIndex == -1)
                            return;     // No use in continuing, 

                        if (HeaderByteIndex > -1)
                            {
                            LoopControl = HeaderByteIndex + 1;
                            ExpectedDataPacketSize = _Packet128NominalSize;

                            NewBlockNumber = HeaderByteIndex + 1;
                            CurrentState = States.ReceiverBlockNumSearch;
                            continue;
                            }
                        }
                    else if (_Variant == Variants.XModem1K)
                        {
                        int stxIndex = Array.IndexOf(BytesToParse, STX, LoopControl);
                        int sohIndex = Array.IndexOf(BytesToParse, SOH, LoopControl);

                        HeaderByteIndex = 0;

                        // if the STX and SOH exists
                        if (stxIndex > -1 && sohIndex > -1)
                            {
                            // set hb = the earliest occuring STX/SOH byte
                            if (stxIndex < sohIndex)         // 1K
                                {
                                ExpectedDataPacketSize = _Packet1024NominalSize;
                                HeaderByteIndex = stxIndex;
                                }
                            else                            // 128
                                {
                                ExpectedDataPacketSize = _Packet128NominalSize;
                                HeaderByteIndex = sohIndex;
                                }
                            }
                        else if (stxIndex > -1)            // 1K
                            {
                            ExpectedDataPacketSize = _Packet1024NominalSize;
                            HeaderByteIndex = stxIndex;
                            }
                        else if (sohIndex > -1)            // SOH - 128
                            {
                            ExpectedDataPacketSize = _Packet128NominalSize;
                            HeaderByteIndex = sohIndex;
                            }
                        else
                            {
                            return;     // No use in continuing, 
                            }

                        LoopControl = HeaderByteIndex + 1;
                        NewBlockNumber = HeaderByteIndex + 1;
                        CurrentState = States.ReceiverBlockNumSearch;
                        continue;
                        }

                    }

                //
                // Block Number Search
                //

                if (CurrentState == States.ReceiverBlockNumSearch)
                    {

                    // A block number byte that equals a header byte is held in Remainder in case
                    // the complement check then fails.
                    BlockNumReceived = BytesToParse[NewBlockNumber];
                    // Save rejected bytes
                    if ((_Variant == Variants.XModemChecksum || _Variant == Variants.XModemCRC) && BlockNumReceived == SOH)
                        Remainder = new byte[1] { BlockNumReceived };
                    else
                        if (_Variant == Variants.XModem1K && (BlockNumReceived == SOH || BlockNumReceived == STX))
                        Remainder = new byte[1] { BlockNumReceived };

                    NewBlockNumber++;
                    CurrentState = States.ReceiverBlockNumComplementSearch;


                    continue;
                    }


                //
                // Block Number Complement Search
                //
                if (CurrentState == States.ReceiverBlockNumComplementSearch)
                    {
                    BlockNumComplementCandidateReceived = BytesToParse[NewBlockNumber];

                    // The complement must equal 255 minus the block number. For example, block 1
                    // pairs with 254 and block 3 with 252.
                    if (BlockNumComplementCandidateReceived == (255 - BlockNumReceived))
                        {
                        if (Remainder.Length > 0) Remainder = new byte[0];

                        // A new array is allocated for each packet, so an array already handed to
                        // PacketReceived is never overwritten by the next packet.
                        DataPacketReceived = new byte[ExpectedDataPacketSize];
                        DataPacketNumBytesStored = 0;
                        NewBlockNumber++;
                        CurrentState = States.ReceiverDataBytesSearch;

                        }
                    else
                        {
                        // When the complement does not match, the parser drops back to header
                        // search. It keeps the block number and candidate bytes in Remainder only
                        // if the block number byte was itself a header byte, so those bytes can be
                        // rescanned.
                        if (Remainder.Length > 0 ||
                          ((_Variant == Variants.XModemChecksum || _Variant == Variants.XModemCRC) && BlockNumReceived == SOH))
                            Remainder = CombineArrays(Remainder, new byte[1] { BlockNumComplementCandidateReceived });
                        else
                            if (Remainder.Length > 0 ||
                            (_Variant == Variants.XModem1K && (BlockNumReceived == SOH || BlockNumReceived == STX)))
                            Remainder = CombineArrays(Remainder, new byte[1] { BlockNumComplementCandidateReceived });


                        CurrentState = States.ReceiverHeaderSearch;
                        }
                    continue;
                    }

                //
                // Data Byte Extraction
                //
                if (CurrentState == States.ReceiverDataBytesSearch)
                    {
                    // Each pass copies whichever is smaller: the bytes left in the chunk or the
                    // bytes still missing from the packet. For example, with a 1024-byte packet
                    // and 600 data bytes in this chunk, 600 are stored now and the next chunk
                    // supplies the other 424.
                    NumBytesThisTimeT = BytesToParse.Length - NewBlockNumber;
                    int M = DataPacketReceived.Length - DataPacketNumBytesStored;
                    if (NumBytesThisTimeT >= M)
                        NumBytesInThisExtraction = M; else NumBytesInThisExtraction= NumBytesThisTimeT;
            
                    Array.Copy(BytesToParse, NewBlockNumber, DataPacketReceived, DataPacketNumBytesStored, NumBytesInThisExtraction);  

                    DataPacketNumBytesStored += NumBytesInThisExtraction;

                    NewBlockNumber += NumBytesInThisExtraction;
                    // Once the packet is full, the following bytes are read as its check value.
                    // ErrorCheck starts empty so CRC bytes can accumulate.
                    if (DataPacketNumBytesStored >= ExpectedDataPacketSize)
                        {
                        CurrentState = States.ReceiverErrorCheckSearch;

                        ErrorCheck = new byte[0];
                        }


                    continue;
                    }

                //
                // Error Check Extraction (1- or 2- bytes)
                //
                if (CurrentState == States.ReceiverErrorCheckSearch)
                    {
                    if (_Variant == Variants.XModemChecksum) 
                        {
                        // The checksum variant uses a single check byte, so the packet is
                        // validated as soon as that byte is read.
                        ErrorCheck = new byte[1] { BytesToParse[NewBlockNumber] };
                        ValidatePacket();
                        LoopControl = NewBlockNumber + 1;


                        CurrentState = States.ReceiverHeaderSearch;

                        }
                    else
                        {
                        // The two CRC bytes can arrive in different chunks. NewBlockNumber
                        // advances past the first byte only, and once both are present LoopControl
                        // moves past the second.
                        if (ErrorCheck.Length < 2) ErrorCheck = CombineArrays(ErrorCheck, new byte[1] { BytesToParse[NewBlockNumber] });
                        if (ErrorCheck.Length >= 2)
                            {
                            ValidatePacket();
                            LoopControl = NewBlockNumber + 1;

                            CurrentState = States.ReceiverHeaderSearch;

                            }
                        else NewBlockNumber++;
                        }
                    continue;
                    }

                }
            }

        #endregion

        #region ValidatePacket
        /// <summary>This member will check to see if the block number and block number complement agree, check for valid sequence, and initiate the error check operations.</summary>
        private void ValidatePacket()
            {
            // The block number is checked before the CRC or checksum. Data reaches the buffer only
            // for the expected block with a good check, and the ACK is sent after it is stored.
            if (BlockNumReceived == BlockNumExpected)
                {
                if (ValidateChecksum())
                    {
                    // Valid Packet
                    BlockNumExpected++;
                    ExpectingFirstPacket = false;
                    // Whole packets are stored, padding included. ReceiveFileThreadProc later cuts
                    // the output to the length given in the header.
                    if (AllDataReceivedBuffer != null) AllDataReceivedBuffer.Write(DataPacketReceived, 0, DataPacketReceived.Length);

                    // Trigger recieve event
                    ValidPacketReceived = true;

                    SendACK();

                    }
                else { SendNAK(); ValidPacketReceived = false;}// Checksum/CRC Error - ask for a resend.

                return;
                }

            // This compares against BlockNumExpected - 1 as a byte, so it wraps: when the expected
            // block is 0, a resent block 255 is treated as a duplicate. ExpectingFirstPacket keeps
            // a block 0 from being ACKed as a duplicate before the first data block has arrived.
            if (!ExpectingFirstPacket && BlockNumReceived == (byte)(BlockNumExpected - 1)) { SendACK(); ValidPacketReceived = false; }    // Duplicate packet - acknowledge it again
            else {
                    SendNAK(); ValidPacketReceived = false;} // Packet oops! - re-request the packet..  Send Nak


            }
        #endregion

        #region ValidateChecksum

        private bool ValidateChecksum()
            {
            byte myCheckSum;
            ushort myCRC, theirCRC;

            switch (_Variant)
                {
                case Variants.XModemChecksum:

                    myCheckSum = CheckSum(DataPacketReceived);
                    if (myCheckSum == ErrorCheck[0])
                        {
                        // Send ACK only from v2.0 and on.
                        return true;
                        }

                    return false;
                case Variants.XModemCRC:
                case Variants.XModem1K:
                    myCRC = CRC.ComputeChecksum(DataPacketReceived);
                    theirCRC = BytesToUShort(ErrorCheck[0], ErrorCheck[1]);
                    if (myCRC == theirCRC)
                        {
                            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "[[ACK]]\n", "", LogClass.LogType.CUSTOMER_SITE);

                        // Send ACK only from v2.0 and on.
                        return true;
                        }

                LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "[[NAK]]\n", "", LogClass.LogType.CUSTOMER_SITE);
                    return false; 
                default:
                    return false;	// added so all code paths give back a value
                }
            }
        #endregion
        #region BytesToUShort
        private ushort BytesToUShort(byte highByte, byte lowByte)
            {
            // The high byte comes first, to match UShortToBytes. For example, 0x12, 0x34 gives
            // 0x1234 (4660).
            return (ushort)((highByte << 8) + lowByte);
            }
        #endregion
        #region UShortToBytes
        private byte[] UShortToBytes(ushort val)
            {
            // The high byte is sent first. For example, 4660 gives 0x12 (18) and then 0x34 (52).
            byte byte0 = (byte)((uint)val / 256);
            byte byte1 = (byte)((uint)val % 256);

            return new byte[2] { byte0, byte1 };
            }
        #endregion
        #region CheckSum
        /// <summary>This member calculates the checksum resulting from the sum of the data bytes, ignoring overflows.</summary>
        private byte CheckSum(byte[] seq)
            {
            byte Result = 0;

            for (int i = 0; i < seq.Length; i++)
                {
                // The sum is a byte and wraps modulo 256, so 200 + 100 gives 44.
                Result += seq[i];
                }

            return Result;
            }
        #endregion
        #endregion // Public YModem Functions - Receiver

        #region Public YModem Functions - Sender
        private void Abort()
            {

            CurrentState = States.Inactive;
            TerminateSend = true;
            SenderInitialized = false;
            Aborted = true;
            // Inner arbiter modes are returned to their outer mode and YMODEM_TX_OUTER is left as
            // it is. Any other mode reaches the assert in debug builds.
            switch (((EthernetPort)_TargetPort).GetArbiter())
                {
                case EthernetPort.ArbiterMode.YMODEM_TX_INNER:
                    // Restore packet mode to normal
                    ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_TX_OUTER);
                break;
                case EthernetPort.ArbiterMode.YMODEM_RX_INNER:
                    // Restore packet mode to normal
                    ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_RX_OUTER);
                break;
                case EthernetPort.ArbiterMode.YMODEM_TX_OUTER:

                    break;
                default:

                    Debug.Assert(false,"This arbiter mode is not currently handled");
                    break;
            }

            Console.WriteLine("\n%%% YModemMod Ethernet Read Detach");

            // Clear out the receive lock, if it's active.  This would be used if the user invokes Abort() while waiting for a send event to allow a packet to be sent.
            WaitForResponseFromReceiver.Set();      // De-lock the thread waiting for a response from the receiver.

            // Timeout.Infinite (-1) stops the timers without disposing them, so the next transfer
            // restarts them with Change.
            if (ReceiverNAKWatchdog != null) ReceiverNAKWatchdog.Change(-1, -1);
            if (ReceiverFileInitiationTimer != null) ReceiverFileInitiationTimer.Change(-1, -1);
            if (SenderPacketResponseWatchdog != null) SenderPacketResponseWatchdog.Change(-1, -1);
            if (ReceiverStillAliveWatchdog != null) ReceiverStillAliveWatchdog.Change(-1, -1);

            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();
            }

        /// <summary>
        /// The template is filled with PaddingByte, so a short last packet is sent padded. The
        /// constructor sets PaddingByte before Variant for this reason. If Variant were assigned
        /// first, the template would be padded with 0.
        /// </summary>
        private void DefineDataPacketTemplate()
            {
            int SelectedPacketSize;
            if (_Variant == Variants.XModem1K) SelectedPacketSize = Packet1024NominalSize;
            else SelectedPacketSize = Packet128NominalSize;

            SenderDataPacketMasterTemplate = new byte[SelectedPacketSize];
            for (int i = 0; i < SenderDataPacketMasterTemplate.Length; i++)
                {
                SenderDataPacketMasterTemplate[i] = PaddingByte;
                }
            }
        #region Public member variables
        /// <summary>
        /// Values of zero or below are ignored. A valid value rebuilds the template at the new
        /// size.
        /// </summary>
        public int Packet1024NominalSize {get{return _Packet1024NominalSize;} set{if(value > 0) {_Packet1024NominalSize = value; DefineDataPacketTemplate();}}}
        public int Packet128NominalSize { get { return _Packet128NominalSize;}set { if (value > 0) { _Packet128NominalSize = value; DefineDataPacketTemplate();}}}
        #endregion


        #region BlockNumToSend
        /// <summary>This read-only property indicates the block number of the packet which is currently being sent.</summary>
        public byte BlockNumToSend { get {return _BlockNumToSend;}}
        #endregion

        /// <summary>This call begins the process of sending a file over the YMODEM communications protocol.</summary>
        public int InnerYModemSend(byte[] dataToSend = null)
        {
            _TerminationReason = TerminationReasonEnum.TransferStillActiveNotTerminated;

            Aborted = false;
            // Data blocks start at 1 because block 0 carries the file name and size.
            _BlockNumToSend = 0x01;
            _SenderConsecutiveRetryAttempts = 0;
            PacketSuccessfullySent = false;
            DataPacketToSend = null;
            NumUserDataBytesAddedToCurrentPacket = 0;
            _TotalUserDataBytesPacketized = 0;
            _TotalUserDataBytesSent = 0;
            _NumCancellationBytesReceived = 0;
            TerminateSend = false;
            EndOfFileAcknowledgementReceived = false;

            SenderInitialized = true;

            WaitForResponseFromReceiver.Reset();
            CurrentState = States.SenderAwaitingFileInitiation;

            // Enable the serial port, if it's not already assigned.
            if (!Port.IsOpen) Port.Open();

            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();

            // Prime the inactivity detecter - if we notice that the receiver is totally MIA, we should stop sending the file.
            if (ReceiverStillAliveWatchdog == null) ReceiverStillAliveWatchdog = new System.Threading.Timer(ReceiverStillAliveWatchdogRoutine, null, SendInactivityTimeoutMillisec, SendInactivityTimeoutMillisec);
            else ReceiverStillAliveWatchdog.Change(SendInactivityTimeoutMillisec, SendInactivityTimeoutMillisec);


            if (SenderPacketResponseWatchdog == null) SenderPacketResponseWatchdog = new System.Threading.Timer(SenderPacketResponseWatchdogRoutine, null, SenderPacketRetryTimeoutMillisec, SenderPacketRetryTimeoutMillisec);
            else SenderPacketResponseWatchdog.Change(SenderPacketRetryTimeoutMillisec, SenderPacketRetryTimeoutMillisec);

            Console.WriteLine("\n%%% YModemMod Ethernet Send's Read Attach");

            // Wait for a first packet to arrive
            WaitForResponseFromReceiver.WaitOne();
            WaitForResponseFromReceiver.Reset();

            // Data is sent only if no cancel or inactivity abort happened while waiting for the
            // receiver to start.
            if (dataToSend != null && Aborted == false)
            {
                AddToOutboundPacket(dataToSend);       // Add and send the data - duh!  :)
                if (TerminateSend == false) EndFile();    // Finalize the file transfer.
                return _TotalUserDataBytesSent;
            }
            return 0;
        }

        #region Properties
        /// <summary>This read-only property returns how many bytes of data have been converted into properly formatted packets, ready for sending.</summary>
        public int TotalUserDataBytesPacketized { get { return _TotalUserDataBytesPacketized; } }
        /// <summary>This read-only property returns the total number of bytes sent to the receiver packet by packet.  It does not include bytes sent due to retransmitted packets - only unique packets are counted.</summary>
        public int TotalUserDataBytesSent { get { return _TotalUserDataBytesSent; } }
        #endregion // Properties
        #region Public YModem Functions - External Send User Tools
        /// <summary>This member is used to break up the user's file into series, loading it into a packet and sending it out one packet at a time.  It would be done in situations where it is not convenient to load the entire file into RAM.</summary>
        public int AddToOutboundPacket(byte[] dataToSend)
            {
            

            int NumChars2Return = 0;        // We will send back the aggregate number of bytes we transmit to receiver.
            int LoopControl2;       // Keeps track of where we are in the input buffer
            int NumCharsInput;    // The number of characters provided for this call
            int BytesLeftInThisPacket;   // Number of bytes in the packet that have not yet been filled with user data
            int NumBytes2Add;           // The number we will add in this loop.

            if (!SenderInitialized) { throw new ArgumentException("The XMODEM.Send() method must first be called before XMODEM.AddToOutboundPacket() is used."); }


            LoopControl2 = 0;
            // A packet is sent only when it is full, and a partial last packet is left for
            // EndFile. For example, 3000 bytes in the 1K variant send two packets here and leave
            // 952 bytes. In the 128 variant, 23 packets are sent and 56 bytes are left.
            while (LoopControl2 < dataToSend.Length && !TerminateSend)
                {
                if (DataPacketToSend == null)
                    {
                    if (_Variant == Variants.XModem1K) DataPacketToSend = new byte[Packet1024NominalSize];
                    else DataPacketToSend = new byte[Packet128NominalSize];
                    Array.Copy(SenderDataPacketMasterTemplate, DataPacketToSend, DataPacketToSend.Length);
                    }

                NumCharsInput = dataToSend.Length - LoopControl2;       // How many characters did the user bring to the dance??
                BytesLeftInThisPacket = DataPacketToSend.Length - NumUserDataBytesAddedToCurrentPacket;    // How many bytes are still available to stream in?
                if (NumCharsInput <= BytesLeftInThisPacket) NumBytes2Add = NumCharsInput; else NumBytes2Add = BytesLeftInThisPacket;     // Choose whichever is smaller
                Array.Copy(dataToSend, LoopControl2, DataPacketToSend, NumUserDataBytesAddedToCurrentPacket, NumBytes2Add);
                NumUserDataBytesAddedToCurrentPacket += NumBytes2Add;           // Number of bytes _ACTUALLY_ streamed in.  Not what user supplied.
                LoopControl2 += NumBytes2Add;                                  // We will be suppling more user data if we didn't copy all of the user's data (e.g. LoopConrol is not equal to NumChars
                _TotalUserDataBytesPacketized += NumBytes2Add;             // Total number of bytes turned into *packets* and streamed in over the lifetime of this class.
                if (NumUserDataBytesAddedToCurrentPacket >= DataPacketToSend.Length)
                    {
                    TransmitPacket();
                    if (PacketSuccessfullySent)
                        {
                        // Only the bytes copied in this pass are counted. With the single call
                        // from InnerYModemSend, each packet is filled in one pass, so this equals
                        // the packet size.
                        _TotalUserDataBytesSent += NumBytes2Add;
                        NumChars2Return += NumBytes2Add;
                        NumUserDataBytesAddedToCurrentPacket = 0;
                        DataPacketToSend = null;
                        }
                    else
                        if (!TerminateSend)
                        {
                        Abort();
                        _TerminationReason = TerminationReasonEnum.TooManyRetries;
                        break;
                    }

                    }
                }

            return NumChars2Return;
            }
        #endregion // External Send User Tools

        #region SenderConsecutiveRetryAttempts
        /// <summary>A read-only variable which is used to let the user interface layer know how many consecutive packet retries we have incurred.</summary>
        public int SenderConsecutiveRetryAttempts { get { return _SenderConsecutiveRetryAttempts; } }
        #endregion

        private void TransmitPacket()
            {
            byte[] ValidationBytes;	// Generically stores 'checksum' or 'CRC16'
            ushort MyCRC;        // Used to calculate CRC checksum
            // The 1K variant always sends STX with 1024 bytes, and the other variants send SOH
            // with 128 bytes.
            byte StxSohTransmitChar = STX;        // Used to hold the correct 'which-varaint-are-we-using' character.
            if (_Variant == Variants.XModemChecksum) { ValidationBytes = new byte[1] { CheckSum(DataPacketToSend) }; }
            else
                {
                MyCRC = CRC.ComputeChecksum(DataPacketToSend);
                ValidationBytes = UShortToBytes(MyCRC);
                    }
            if (_Variant == Variants.XModem1K) StxSohTransmitChar = STX; else StxSohTransmitChar = SOH;
            PacketSuccessfullySent = false;
            // Each pass resends the whole frame. A pass is woken by an ACK or NAK from the
            // handler, by the response watchdog, or by Abort.
            while (!PacketSuccessfullySent && _SenderConsecutiveRetryAttempts < MaxSenderRetries && !TerminateSend)
                {
                Port.Write(new byte[1] { StxSohTransmitChar }, 0, 1);
                Port.Write(new byte[1] { _BlockNumToSend }, 0, 1);
                // The complement is 255 minus the block number. For example, block 3 goes out as 3
                // followed by 252.
                Port.Write(new byte[1] { (byte)(255 - _BlockNumToSend) }, 0, 1);

                Port.Write(DataPacketToSend, 0, DataPacketToSend.Length);

                // The wait handle is cleared and the state set to SenderPacketSent before the last
                // bytes, the CRC, are written. An ACK or NAK that arrives right after the write is
                // then routed to the sender branch of Port_DataReceived and is not lost by a later
                // Reset.
                WaitForResponseFromReceiver.Reset();
                CurrentState = States.SenderPacketSent;
                Port.Write(ValidationBytes, 0, ValidationBytes.Length);
                WaitForResponseFromReceiver.WaitOne();
                WaitForResponseFromReceiver.Reset();

                // In this state the handler only looks for CAN, so a stray ACK or NAK between
                // packets is ignored.
                CurrentState = States.SenderAlertForPossibleCancellation;
                }
            }

        /// <summary>This member returns true if an abort is imminent.</summary>
        private bool DetectCancellation(byte[] recv)
            {
            // The count starts at the first CAN in the chunk and resets on any other byte. It
            // carries over between chunks, so CANs split across two reads still add up.
            int Control, TempInt;

            if (NumCancellationBytesRequired > 0)
                {
                TempInt = Array.IndexOf(recv, CAN);
                if (TempInt > -1)
                    for (Control = TempInt; Control < recv.Length; Control++)
                        {
                        if (recv[Control] == CAN) _NumCancellationBytesReceived++;
                        else _NumCancellationBytesReceived = 0;

                        if (_NumCancellationBytesReceived >= NumCancellationBytesRequired)
                            {

                            Abort();
                            _TerminationReason = TerminationReasonEnum.CancelNotificationReceived;

                            return true;
                            }
                        }
                else _NumCancellationBytesReceived = 0;
                }

            return false;
            }
        #region EndFile Method
        /// <summary>This method is used to indicate that we're done sending data and to aggregate current data with reasonable timeouts.</summary>
        public int EndFile()
            {
            int NumRetries = 0;

            if (NumUserDataBytesAddedToCurrentPacket > 0)
                {
                TransmitPacket();
                if (!PacketSuccessfullySent)
                    {
                    Abort();
                    _TerminationReason = TerminationReasonEnum.TooManyRetries;
                    return 0;
                    }
                _TotalUserDataBytesSent += NumUserDataBytesAddedToCurrentPacket;
                }

            CurrentState = States.SenderAwaitingEndOfFileConfirmation;
            NumRetries = 0;
            // The loop sends the end-of-file byte up to MaxSenderRetries + 1 times, which is 11
            // with the default of 10. The handler does not release this wait when a NAK arrives.
            // Abort releases it, either the call made after the final header packet in
            // TbbSendBatchState_1 or the inactivity watchdog, and an abort ends the loop.
            while (EndOfFileAcknowledgementReceived == false && NumRetries <= MaxSenderRetries && !TerminateSend)
                {
                WaitForResponseFromReceiver.Reset();
                Port.Write(new byte[1] { EndOfFileByteToSend }, 0, 1);

                NumRetries++;
                WaitForResponseFromReceiver.WaitOne();
                }

            if (EndOfFileAcknowledgementReceived == false)
                {
                Abort();
                _TerminationReason = TerminationReasonEnum.TooManyRetries;
                return 0;
                }
            else
                {
                Abort();

                _TerminationReason = TerminationReasonEnum.EndOfFile;
                return NumUserDataBytesAddedToCurrentPacket;	// should be 0 if things went right
                }
            }
        #endregion

        #region Watchdogs
        /// <summary>
        /// A timeout wake does not increment _SenderConsecutiveRetryAttempts, so it does not count
        /// toward MaxSenderRetries. TransmitPacket resends the packet, and only the inactivity
        /// watchdog ends a transfer with a silent receiver.
        /// </summary>
        private void SenderPacketResponseWatchdogRoutine(object notUsed)
            {
            // If the send thread is waiting on a response from the receiver, force a wake ignoring phantom (duplicate or corrupt) NAK checks.
            if (CurrentState == States.SenderPacketSent) WaitForResponseFromReceiver.Set();
            }
        private void ResetSenderPacketResponseWatchdog()
            {
            if (SenderPacketResponseWatchdog != null) SenderPacketResponseWatchdog.Change(SenderPacketRetryTimeoutMillisec, SenderPacketRetryTimeoutMillisec);
            }
        /// <summary>
        /// Any byte received in a sender state restarts this timer. With the default of 60000 ms,
        /// one minute of silence aborts the transfer with NoResponseFromReceiver.
        /// </summary>
        private void ReceiverStillAliveWatchdogRoutine(object notUsed)
            {
            Abort();
            _TerminationReason = TerminationReasonEnum.NoResponseFromReceiver;
            }
        private void ResetReceiverStillAliveWatchdog()
            {
            if (ReceiverStillAliveWatchdog != null) ReceiverStillAliveWatchdog.Change(SendInactivityTimeoutMillisec, SendInactivityTimeoutMillisec);
            }
        #endregion

        #endregion // Public YModem Functions - Sender

        #region Public Utility Functions

        /// <summary>This utility function will remove trailing padding bytes from individually received data packets.</summary>
        public byte[] TrimPaddingBytesFromEnd(byte[] input, byte paddingByteToRemove = 0x1a)
            {
            int NumPaddingBytesFound = 0;


            // Padding is counted from the end back to the first other byte. For example, 41 42 1A
            // 1A becomes 41 42. Data whose real last bytes equal the padding byte is cut as well,
            // and an input that is all padding gives an empty array.
            for (int i = input.Length - 1; i >= 0; i--)
                {
                if (input[i] == paddingByteToRemove) NumPaddingBytesFound++;
                else break;
                }

            int NumTrimmedBufferSize = input.Length - NumPaddingBytesFound;
            byte[] OutputBuffer = new byte[NumTrimmedBufferSize];
            Array.Copy(input, OutputBuffer, NumTrimmedBufferSize);

            return OutputBuffer;
            }

        /// <summary>For internal use.</summary>
        private byte[] CombineArrays(byte[] Array1, byte[] Array2)
            {
            int len1, len2;
            len1 = Array1.Length;
            len2 = Array2.Length;
            byte[] CombinedArray = new byte[len1 + len2];
            Array1.CopyTo(CombinedArray, 0);
            Array2.CopyTo(CombinedArray, len1);
            
            return CombinedArray;
            }

        #endregion
        }
    }
