/*
 * Runs a YMODEM-style batch transfer in both directions over an Ethernet port, with the
 * block-level XMODEM exchange underneath, by stepping an external state machine. The step methods
 * (YmState_*, YmOuterTx_*) write single control bytes or block-0 headers, switch the port arbiter
 * between outer, inner and direct modes, and fire the next trigger. The inner data phases run on
 * worker threads that block in Receive or InnerYModemSend. Port_DataReceived advances CurrentState
 * on incoming bytes and wakes those threads through ReceiverUserBlock or
 * WaitForResponseFromReceiver. Abort stops the shared timers, steps the arbiter back and releases
 * waiting threads; Initialize must run before any call that fires a trigger.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TalbezoLogger;
using YModem;
using YModemFrame;
using YModemPort;

namespace YModem
{
	/// <summary>
	/// Implements XMODEM protocol for a serial port.  Supports both sending and receiving of files.  All sending and
	/// receiving is "blocking" in that the methods will not return until the file transfer has completed, or some error has
	/// occurred.
	/// .
	/// NOTE: If port.Encoding is not set to something like "Latin-1", any char>128 will not be send correctly.
	/// </summary>
	public class YModem
	{
		#region Constructors

		/// <summary>
		/// Stores the padding and end-of-file bytes, then builds and initializes an EthernetPort
		/// for any port type other than Serial. For Serial only a debug assertion fires, so
		/// _TargetPort and Port stay null. Variant is set last because its setter builds the sender
		/// padding template from PaddingByte, which must already hold its value.
		/// </summary>
		public YModem(Variants variant, PortType VelvalioPortType = PortType.Ethernet, byte paddingByte = 0x1A, byte endOfFileByteToSend = 0x04, string IpAddress = "", int IpPort = 0,  NspPort Parent = null)
		{
			Debug.Assert(Parent != null, "Null parent can not be passed to YModemMod");
			_Parent = Parent;

            _PortType = VelvalioPortType;
			PaddingByte = paddingByte;
			EndOfFileByteToSend = endOfFileByteToSend;

			if (_PortType == PortType.Serial)
			{
				Debug.Assert(false, "Call Not Supported");
			}
			else
			{
				_TargetPort = new EthernetPort(this, IpAddress, IpPort);
				_TargetPort.Initialize();
			}
			// Port and _TargetPort refer to the same object: protocol bytes are written through
			// Port, while arbiter changes cast _TargetPort to EthernetPort.
			Port = _TargetPort;

			Variant = variant;
        }
        #endregion Constructors
        #region Public Step YModem Functions

        /// <summary>
        /// Creates the state machine that SendFile, BatchReceive, CancelBatchFileTransfer and the
        /// step methods fire triggers on. _YModemStateMachine stays null until this runs.
        /// </summary>
        public void Initialize()
        {
            _YModemStateMachine = new YModemStateMachine(this);
            _YModemStateMachine.Initialize();
        }      

        /// <summary>
        /// CancelFileTransfer runs first, so Abort, the CAN burst and the UserCancelled reason are
        /// all in place before the Cancel trigger is fired.
        /// </summary>
        public void CancelBatchFileTransfer()
        {
            CancelFileTransfer();
            _YModemStateMachine.Fire(YModemStateMachine.Trigger.Cancel);
        }
        #endregion  Public Step YModem Functions

        #region YModem StepFunctions
        public YModemPort.IYModemPort TargetPort
        {
            get
            {
                return _TargetPort;
            }
        }

        /// <summary>
        /// Only records the path and fires YmOuterTx_1. The name header and the data go out in
        /// later steps that read _FilePathName, so the path is stored before the trigger.
        /// </summary>
        public void SendFile(string FilePathName)

        {
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "In YModem:SendFile() using: )", FilePathName, LogClass.LogType.CUSTOMER_SITE);

            _FilePathName = FilePathName;

            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "YModem::SendFile:", _FilePathName, LogClass.LogType.CUSTOMER_SITE);            

            _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmOuterTx_1);
            
        }

        /// <summary>
        /// Called from Port_DataReceived once the end-of-file exchange has moved on, handing the
        /// closing block-0 step to the state machine.
        /// </summary>
        private void FireFinalSohPacket()
        {
            _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmOuterTx_Fire_Final_SOH);
        }
        
        /// <summary>
        /// Builds a block-0 packet with header bytes 1, 0, 255 and a padded payload, then writes a
        /// fixed 133 bytes: the size of a 128-byte YMODEM block plus its 3 header and 2 check
        /// bytes. In YMODEM, a block 0 that carries no file name ends the batch.
        /// </summary>
        private void SendFinalSOHPacket()
        {
            YModemFrame.YModeFrame YFrame = new YModemFrame.YModeFrame();

            YFrame.SetHeader(1);
            YFrame.SetHeader(0);
            YFrame.SetHeader(255);
            YFrame.PadPayload();
           
            int CheckSum = 0; 
   
            // Both check bytes are passed explicitly as zero.
            CheckSum = YFrame.SetCrc((byte)0x00);
            //send the second byte of CRC which is 0
            CheckSum = YFrame.SetCrc((byte)0x00);
            Port.Write(YFrame.Frame, 0, 133);
            
        }

        /// <summary>
        /// Writes block 0 of the batch: the file name without its directory, lower-cased, then a
        /// NUL, then the length as decimal ASCII. For example, a 2048-byte file gives 'name.bin',
        /// 0x00, '2', '0', '4', '8', followed by padding and CRC. Each char is cast to byte, so
        /// only its low eight bits are kept.
        /// </summary>
        private void SendFileName(string FilePathName, int length)
        {
            String fileSize = Convert.ToString(length);
            YModemFrame.YModeFrame YFrame = new YModemFrame.YModeFrame();
           
            YFrame.SetHeader(1);        // SOH
            YFrame.SetHeader(0);        // block#
            YFrame.SetHeader(0xff);     // inverted block #  

            // set the file name
            string fileName = System.IO.Path.GetFileName(FilePathName).ToLower();

            for(int i = 0; i < fileName.Length; i++)
            {
                        YFrame.SetFrame((byte)fileName[i]);
            }

            // This NUL separates the name from the size field, matching the parsing in
            // Port_DataReceivedYModemOuter.
            YFrame.SetFrame((byte)0x00);

            for (int i = 0; i < fileSize.Length; i++)
            {
                YFrame.SetFrame((byte)fileSize[i]);
            }
            
           //pad remainder of frame

            YFrame.PadPayload();
               
            // Unlike SendFinalSOHPacket, this CRC call is given no explicit bytes.
            YFrame.SetCrc();
                        
            // Writes YFrame.Length bytes here, whereas the final block uses a fixed count of 133.
            Port.Write(YFrame.Frame, 0, YFrame.Length);

        }

        /// <summary>
        /// Reads the provided file and sends its contents to the receiver in 128- or 1K-byte packets.
        /// This is a blocking method, meaning it will not return until the file has been sent or has failed to send.
        /// When this method returns, you can use the TerminationReason property to determine if the file was sent
        /// successfully, and if it wasn't sent successfully, what the error was.
        /// </summary>
        /// <param name="FilePathName">File containing the data to send</param>
        public void XferFile(string FilePathName)
        {
            /**
             * /Don't check to see if the port is open here, because this method blocks until the file is done sending or not.  Any interaction with the port must
             * me made via an event handler, so we have to check there.
             * */
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "IN function XferFile", "",LogClass.LogType.CUSTOMER_SITE);
            // Reads the whole file into memory and passes it to InnerYModemSend. That call blocks
            // until the receiver's 'C' or NAK arrives and all blocks and the end-of-file exchange
            // are done, or until the send is stopped.
            try
            {
                using FileStream fs = new FileStream(FilePathName, FileMode.Open, FileAccess.Read, FileShare.Read);
                using BinaryReader bfs = new BinaryReader(fs);
                bfs.BaseStream.Position = 0;
                // Convert.ToInt32 throws OverflowException for a file longer than Int32.MaxValue
                // bytes. The catch below turns that into a cancelled batch.
                Int32 i = Convert.ToInt32(fs.Length);
                byte[] fileBytes = bfs.ReadBytes(i);
                InnerYModemSend(fileBytes);

                bfs.Close();
                fs.Close();
            }
            catch (Exception e)
            {
                // Any failure, including a missing file, is logged, asserted in debug builds and
                // turned into CancelBatchFileTransfer, which writes CAN bytes and fires Cancel.
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "File handling exception:", e.Message);
                CancelBatchFileTransfer();
            };
            
        }

        /// <summary>
        /// Runs a batch receive into a fresh stream with an initial capacity of 65535 and copies
        /// out the stream's contents as they stand when BatchReceive returns. The bytes themselves
        /// are written by ValidatePacket while the receive thread started in YmState_2 runs
        /// Receive.
        /// </summary>
        public void YModemReceiveEthernet(out byte[] ReceiveData)
        {
            MemoryStream AllDataReceivedBuffer = new MemoryStream(RX_BUFFER_SIZE);
            BatchReceive(AllDataReceivedBuffer);
            // Seeks back to the start because writing leaves the position at the end; without
            // this, Read would return no bytes.
            AllDataReceivedBuffer.Seek(0, SeekOrigin.Begin);
            ReceiveData = new byte[AllDataReceivedBuffer.Length];
            int numBytes = AllDataReceivedBuffer.Read(ReceiveData, 0, (int)AllDataReceivedBuffer.Length);

        }
        /// <summary>
        /// Thread body started by YmOuterTx_2b. It blocks in XferFile for the whole data phase, so
        /// the thread that fired the trigger can return.
        /// </summary>
        public void SendFileThreadProc()
        {
            try
            {
                    XferFile(_FilePathName);
            }
            catch (Exception e)
            {
                    LogException(MethodBase.GetCurrentMethod().Name);
                    Debug.Assert(false, "Ethernet Read thread exception", e.Message);
            }

            finally
            {
            }
        }
        /// <summary>
        /// Handler for the outer receive phase. It reads every available byte and, if they contain
        /// the text 'get_data.smi', parses them as block 0. The name is taken from index 3, after
        /// the SOH, block number and complement, up to the first NUL; the length string runs from
        /// there to the next NUL. If either NUL is missing from this read, the bytes are dropped
        /// and nothing is fired.
        /// </summary>
        public void Port_DataReceivedYModemOuter(object sender, SerialDataReceivedEventArgs e)
        {
            int numBytes;
            byte[] freshBytes;

            IYModemPort s = sender as IYModemPort;
            numBytes = s.BytesToRead;
            freshBytes = new byte[numBytes];
            s.Read(freshBytes, 0, numBytes);

            string outString = Encoding.ASCII.GetString(freshBytes, 0, numBytes);

            // Only this one remote file name leads to the ACK step; any other block-0 content is
            // ignored.
            if (outString.Contains("get_data.smi"))
            {
                  int nameStartIndex = 3;
                  if (numBytes <= nameStartIndex)
                      return;
                  // Example: 01 00 FF, then the 12 name bytes at indexes 3 to 14, then NUL at 15
                  // and '5' '1' '2' NUL gives the name from 3 to 15 and the length "512" from 16
                  // to 19.
                  int nameEndIndex = Array.IndexOf(freshBytes, (byte)0x00, 3, numBytes - 3);
                  if (nameEndIndex < 0)
                      return;

                string remoteFileName = Encoding.ASCII.GetString(freshBytes, nameStartIndex, nameEndIndex - nameStartIndex);
                int fileLengthStartIndex = nameEndIndex + 1;
                if (fileLengthStartIndex >= numBytes)
                    return;
                int fileLengthEndIndex = Array.IndexOf(freshBytes, (byte)0x00, fileLengthStartIndex, numBytes - fileLengthStartIndex);
                if (fileLengthEndIndex < 0)
                    return;

                // Kept as a string. ReceiveFileThreadProc converts it with Convert.ToInt32 and
                // uses it to cut the block padding off the saved file.
                _YModemReceiveFileLength = Encoding.ASCII.GetString(freshBytes, fileLengthStartIndex, fileLengthEndIndex - fileLengthStartIndex);
                
                // send ACK to receive data
                _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmState_2);
            }            
        }
        /// <summary>
        /// Handler for the outer send phase. Any ACK byte in the read fires YmOuterTx_Receive_ACK;
        /// otherwise any 'C' fires YmOuterTx_Receive_C. ACK is tested first, so a read holding both
        /// counts only as an ACK.
        /// </summary>
        public void Port_DataSendYModemOuter(object sender, SerialDataReceivedEventArgs e)
        {
            int numBytes;
            byte[] freshBytes;

            IYModemPort s = sender as IYModemPort;
            numBytes = s.BytesToRead;
            freshBytes = new byte[numBytes];
            s.Read(freshBytes, 0, numBytes);

            string outString = Encoding.ASCII.GetString(freshBytes, 0, numBytes);

            if (isContains(freshBytes, ACK))
            {
                _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmOuterTx_Receive_ACK);
            }
            else if (isContains(freshBytes, C))
            {
                LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "Fire Event - from YModem::Port_DataSendYModemOuter ", "YmOuterTx_Receive_ACK", LogClass.LogType.CUSTOMER_SITE);
                _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmOuterTx_Receive_C);
            }
        }
        /// <summary>
        /// Linear scan for one byte value, with the same result as Array.IndexOf(recv, number)
        /// &gt;= 0; an empty array gives false.
        /// </summary>
        private bool isContains(byte[] recv, byte number)
        {
            foreach (byte receive in recv)
            {
                if (receive == number)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Stores the target buffer for the receive thread, puts the arbiter into YMODEM_RX_OUTER
        /// and fires YmState_1. It returns _ReceiveResult as it stands at that moment;
        /// ReceiveFileThreadProc sets that field only once the inner Receive ends.
        /// </summary>
        private TerminationReasonEnum BatchReceive(MemoryStream allDataReceivedBuffer = null)
        {
            _allDataReceivedBuffer = allDataReceivedBuffer;
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_RX_OUTER);
            _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmState_1);
            return _ReceiveResult;

        }


        /// <summary>
        /// Writes one raw byte to the target port without touching any protocol state.
        /// </summary>
        private void SendByte(byte TestValue)
        {
            byte[] packet = new byte[1];
            packet[0] = TestValue;
            _TargetPort.Write(packet, 0, 1);
        }
        /// <summary>
        /// Writes a fixed sequence of control bytes: ACK, NAK, ACK, 'C', 'C', then ACK. Most are
        /// spaced 250 ms apart, with 1 s before the last ACK.
        /// </summary>
        public void Test(int TestValue)
        {
            SendByte(0x06);
            System.Threading.Thread.Sleep(250);
            SendByte(NAK);
            System.Threading.Thread.Sleep(250);
            
            SendByte(0x06);
            System.Threading.Thread.Sleep(250);
            SendByte(0x43);
            System.Threading.Thread.Sleep(250);
            SendByte(0x43);
            
            System.Threading.Thread.Sleep(1000);
            
            SendByte(0x06);
            System.Threading.Thread.Sleep(250);

        }



        /// <summary>
        /// Logs at LEVEL_1. The class name comes from this method's own declaring type, so it reads
        /// YModem, and the caller supplies the method name.
        /// </summary>
        private void LogException(string MethodName)
        {
            String ClassName = String.Format("!!! Error - {0} Exception: ", MethodBase.GetCurrentMethod().DeclaringType.Name);
            LogClass.LogFile(LogClass.LogFilter.LEVEL_1, ClassName, MethodName, LogClass.LogType.CUSTOMER_SITE);
        }
        public void Idle()
        {
            Console.WriteLine("!!!!!!!! in YModem Idle");
            //Nothing to do here
        }
        /// <summary>
        /// Hands the port back to DIRECT arbitration before firing Idle, whatever inner or outer
        /// mode was active.
        /// </summary>
        public void Cancel()
        {
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.DIRECT);
            _YModemStateMachine.Fire(YModemStateMachine.Trigger.Idle);
            Console.WriteLine("!!!!!!!! Cancelling YModem transaction");
        }
        /// <summary>
        /// First receive step: writes a single 'C', the YMODEM request for a CRC-mode transfer,
        /// which asks the sender for block 0.
        /// </summary>
        public void YmState_1()
        {
            Port.Write(new[] { C },0,1);
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "YMState_1", "", LogClass.LogType.CUSTOMER_SITE);
            
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "Pre m_SohLock.WaitOne()",  "", LogClass.LogType.CUSTOMER_SITE);  
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "Post m_SohLock.WaitOne()",  "", LogClass.LogType.CUSTOMER_SITE);  
        }
        /// <summary>
        /// Acknowledges the block-0 header, switches the arbiter to YMODEM_RX_INNER and starts the
        /// thread that runs Receive. Receive sets the same mode again itself.
        /// </summary>
        public void YmState_2()
        {

            Port.Write(new[]{ACK },0,1);
            
            // set up to receive YMODEM from the remote side
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_RX_INNER);
            
            _ReceiveFileThread = new Thread(new ThreadStart(ReceiveFileThreadProc));
            _ReceiveFileThread.Name = "YModem ReceiveFile Thread";
            _ReceiveFileThread.Start();

        }
        /// <summary>
        /// Blocks in Receive until the inner transfer ends. Only an EndOfFile result leads to
        /// writing the received bytes to the path in _Parent._YModemReceiveDirectory and firing
        /// YmState_3. Any other result raises only a debug assertion, and no trigger is fired.
        /// </summary>
        public void ReceiveFileThreadProc()
        {
            try
            {
                LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "Pre Ymodem Receive Call",  "", LogClass.LogType.CUSTOMER_SITE);  
                _ReceiveResult = Receive(_allDataReceivedBuffer);
                if (_ReceiveResult == TerminationReasonEnum.EndOfFile)
                {
                    LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "Post Ymodem Receive Call",  "", LogClass.LogType.CUSTOMER_SITE); 
                     _allDataReceivedBuffer.Seek(0,SeekOrigin.Begin);
                    byte[] rcvBuffer = new byte[_allDataReceivedBuffer.Length];
                    _allDataReceivedBuffer.Read(rcvBuffer, 0, (int)_allDataReceivedBuffer.Length);
                    // The announced length trims the block padding. For example, '300' with three
                    // 128-byte blocks (384 bytes) writes 300 bytes. The clamp keeps the count
                    // between 0 and the bytes actually held, so an announced 500 still writes 384.
                    // A null string converts to 0, and text that is not a number throws
                    // FormatException, which the catch handles.
                    int fileLength = Convert.ToInt32(_YModemReceiveFileLength);
                    fileLength = Math.Max(0, Math.Min(fileLength, rcvBuffer.Length));
                    // File.Create truncates any existing file at that path before the bytes are
                    // written.
                    using (FileStream fs = File.Create(_Parent._YModemReceiveDirectory))
                    {
                        fs.Write(rcvBuffer, 0, fileLength);
                        fs.Close();
                    }

                    _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmState_3);
                }
                else
                {
                    Debug.Assert(false, "Inner YModem Receive Failure: ", _ReceiveResult.ToString());
                }
            }
            catch (Exception e)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Ethernet Receive thread exception", e.Message);
            }
            finally
            {
            }

        }
        /// <summary>
        /// After the file is saved, returns the arbiter to outer receive mode, writes ACK for the
        /// end of file and fires YmState_4.
        /// </summary>
        public void YmState_3()
        {
            // give arbitration back to the outer loop
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_RX_OUTER);
            Port.Write(new[]{ACK},0,1);
            _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmState_4);

        }
        /// <summary>
        /// Writes 'C' to ask the sender for the next block 0, then fires YmState_5.
        /// </summary>
        public void YmState_4()
        {
            Port.Write(new[]{C},0,1);
            _YModemStateMachine.Fire(YModemStateMachine.Trigger.YmState_5);
            
        }
        /// <summary>
        /// Writes ACK for whatever the sender returned after that 'C', hands the port back to
        /// DIRECT and fires Idle, which ends the batch on this side.
        /// </summary>
        public void YmState_5()
        {
            Port.Write(new[]{ACK},0,1);
            
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.DIRECT);

            _YModemStateMachine.Fire(YModemStateMachine.Trigger.Idle);

        }
        /// <summary>
        /// First send step: only switches the arbiter to YMODEM_TX_OUTER. The next steps follow
        /// triggers fired from Port_DataSendYModemOuter on ACK or 'C'.
        /// </summary>
        public void YmOuterTx_1()
        {
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "In State Proc: ", "YmOuterTx_1()",LogClass.LogType.CUSTOMER_SITE);            

          ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_TX_OUTER);
        }
        /// <summary>
        /// Sends block 0 with the file's name and length. A missing file, or a length beyond
        /// Int32.MaxValue that makes Convert.ToInt32 throw, cancels the batch through the catch.
        /// </summary>
        public void YmOuterTx_2()
        {
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "In State Proc: ", "YmOuterTx_2()",LogClass.LogType.CUSTOMER_SITE);
            try
            {
                FileInfo fi = new FileInfo(_FilePathName);
                Int32 i = Convert.ToInt32(fi.Length);
                SendFileName(_FilePathName, i);
            }
            catch (Exception e)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "File handling exception:", e.Message);
                CancelBatchFileTransfer();
            };

        }
        public void YmOuterTx_2a()
        {
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "In State Proc: ", "YmOuterTx_2a()", LogClass.LogType.CUSTOMER_SITE);  
            Console.WriteLine("!!!!!!!! in YmOuterTx_2a");
        }
        /// <summary>
        /// Switches to inner transmit mode and starts the data thread, then returns at once. The
        /// thread waits in InnerYModemSend until Port_DataReceived, in
        /// SenderAwaitingFileInitiation, sees 'C' or NAK and sets WaitForResponseFromReceiver.
        /// </summary>
        public void YmOuterTx_2b()
        {
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "IN function YmOuterTx_2b()", "",LogClass.LogType.CUSTOMER_SITE);
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_TX_INNER);

            // transimit the contents of the file
            _SendFileThread = new Thread(new ThreadStart(SendFileThreadProc));
            _SendFileThread.Name = "YModem SendFile Thread";
            _SendFileThread.Start();

            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "EXITING function YmOuterTx_2b()", "",LogClass.LogType.CUSTOMER_SITE);

        }
        /// <summary>
        /// Returns to outer transmit mode and sends the empty block 0 that ends the batch.
        /// </summary>
        public void YmOuterTx_5()
        {
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_TX_OUTER);
            SendFinalSOHPacket();
        }
        /// <summary>
        /// Hands the port back to DIRECT, waits 2 s on the calling thread, then fires Idle.
        /// </summary>
        public void YmOuterTx_6()
        {
            // give arbitration back to the normal alt-eth poller
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.DIRECT);

            Thread.Sleep(2000);

            _YModemStateMachine.Fire(YModemStateMachine.Trigger.Idle);
			Console.WriteLine("!!!!!!!! in YmOuterTx_6");
        }
        #endregion YModem StepFunctions
        #region YModemMods
        /// <summary>
        /// A value of 0 or below turns off CAN detection in both ReceiverPacketBuilder and
        /// DetectCancellation. A positive value is the length of the run of consecutive CAN bytes
        /// needed to abort.
        /// </summary>
        public int NumCancellationBytesRequired
        {
            get { return _NumCancellationBytesRequired; }
            set { _NumCancellationBytesRequired = value; }
        }

        /// <summary>
        /// A negative value ends up as 5 through a nested call to this same setter. A value of 0
        /// makes CancelFileTransfer write no CAN bytes.
        /// </summary>
        public int NumCancellationBytesToSend
        {
            get { return _NumCancellationBytesToSend; }
            set { _NumCancellationBytesToSend = ((value >= 0) ? (_NumCancellationBytesToSend = value) : NumCancellationBytesToSend = 5); }
        }

        /// <summary>
        /// A change rebuilds the sender template, which uses this size only when Variant is
        /// XModem1K. The receiver also uses it as the payload size after an STX.
        /// </summary>
        public int Packet1024NominalSize
        {
            //Property will only get set to a positive value
            get { return _Packet1024NominalSize; }
            set
            {
                if (value > 0)
                {
                    _Packet1024NominalSize = value;
                    DefineDataPacketTemplate();
                }
            }
        }

        /// <summary>
        /// A change rebuilds the sender template for the checksum and CRC variants. The receiver
        /// uses this size after any SOH.
        /// </summary>
        public int Packet128NominalSize
        {
            //Property will only get set to a positive value
            get { return _Packet128NominalSize; }
            set
            {
                if (value > 0)
                {
                    _Packet128NominalSize = value;
                    DefineDataPacketTemplate();
                }
            }
        }
        #endregion YModemMods

        #region Members
            // Multi-Threads
            private Thread _ReceiveFileThread = null;
            /// <summary>
            /// Set by YmOuterTx_2b and YmState_2 respectively; each start replaces the previous
            /// reference.
            /// </summary>
            private Thread _SendFileThread = null;

            /// <summary>
            /// Same object as _TargetPort; all protocol bytes and CAN bursts are written through
            /// this field.
            /// </summary>
            public YModemPort.IYModemPort Port;
            /// <summary>
            /// Destination for validated payloads, set by Receive from its argument. When it is
            /// null, ValidatePacket stores nothing and payloads reach callers only through
            /// PacketReceived.
            /// </summary>
            private MemoryStream AllDataReceivedBuffer;

            //Variables configurable by the user
            public int ReceiverFileInitiationRetryMillisec = 250;		// How frequently the receiver will send NAK or
                                                                        //      'C' (in milliseconds) while awaiting a file
                                                                        //      initiation byte (EOT, EOF or CAN) from transmitter,
                                                                        //      giving the sender a chance to cancel
            public int ReceiverFileInitiationMaxAttempts = 240;			// Number of times the receiver will send NAK or 'C' while
                                                                        //      awaiting a file initiation byte (EOT, EOF or CAN) 
            public bool ReceiverFallBackAllowed = true;				    // If ReceiverFileInitiationMaxAttempts with 'C' is reached,
                                                                        //      ReceiverFallBackToChecksumAllowed will be checked to see
                                                                        //      if the receiver should fall back to trying checksum XMODEM transmissions.
            public int ReceiverTimeoutMillisec = 10000;				    // Allowed wait before sending/resending NAK when
                                                                        //      receiver is awaiting next data packet
            public int ReceiverMaxConsecutiveRetries = 10;				// Maximum number of times the receiver will send NAK or ACK
                                                                        //      without receipt of a new (valid or invalid) data packet.
            private int _NumCancellationBytesRequired = 1;					// OPTIONAL -- Default = 1
                                                                        //      Minimum number of times CAN is received that constitutes 
                                                                        //      termination of transmission.  If 0, CAN termination not detected.
            private int _NumCancellationBytesToSend = 5;					// OPTIONAL -- Default = 5
                                                                        //      Number of times to send CAN if sender needs to abort transmission

            public int MaxSenderRetries = 10;							// Maximum consecutive retries after receipt of NAK from receiver
            /// <summary>
            /// A timeout on this value does not raise _SenderConsecutiveRetryAttempts, so a
            /// receiver that goes silent is ended by the SendInactivityTimeoutMillisec watchdog,
            /// not by MaxSenderRetries.
            /// </summary>
            public int SenderPacketRetryTimeoutMillisec = 15000;		// Maximum wait allowed for receipt of ACK from receiver after
                                                                        //    sending data packet or CAN.
            public int SendInactivityTimeoutMillisec = 60000;			// Maximum timeout for inactivity from receiver, detected by 
                                                                        //    lack of receipt of byte other than CAN while awaiting termination
                                                                        //    confirmation.  Reset upon reciept of each data packet and valid
                                                                        //    control characters
            //End variables configurable by the user

            public byte SOH = 0x01;
            /// <summary>
            /// STX opens a 1024-byte packet; SOH opens a 128-byte one.
            /// </summary>
            public byte STX = 0x02;
            public byte ACK = 0x06;
            public byte NAK = 0x15;
            /// <summary>
            /// 0x43 is ASCII 'C', the receiver's request for CRC mode in place of NAK.
            /// </summary>
            public byte C = 0x43;
            public byte EOT = 0x04;
            public byte SUB = 0x1A;
            public byte CAN = 0x18;
            /// <summary>
            /// SUB and EOF share 0x1A, the default padding byte. ReceiverPacketBuilder treats EOF
            /// like EOT, so a 0x1A byte found where a header is expected ends the receive.
            /// </summary>
            public byte EOF = 0x1A;

            /// <summary>
            /// Payload lengths, used both to build outbound packets and to size the buffer for
            /// incoming ones.
            /// </summary>
            private int _Packet1024NominalSize = 1024;
            private int _Packet128NominalSize = 128;

            /// <summary>
            /// One state shared by the receive and send paths. Port_DataReceived switches on it,
            /// and Abort resets it to Inactive.
            /// </summary>
            private States CurrentState = States.Inactive;

            //Note: This default was chosen because the sending user has
            //options to change, and then send the file or set/change
            //_TerminationReason

            public TerminationReasonEnum _TerminationReason = TerminationReasonEnum.TransferStillActiveNotTerminated;

            /// <summary>
            /// Receive blocks on this event. It is set on EOT or EOF, on a CAN run during header
            /// search, on the initiation limit, and on too many consecutive NAKs.
            /// </summary>
            private ManualResetEvent ReceiverUserBlock = new ManualResetEvent(false);
            /// <summary>
            /// Length of the current run of consecutive CAN bytes, carried across reads. Another
            /// byte at a header position, or a read with no CAN at all, resets it.
            /// </summary>
            private int _NumCancellationBytesReceived = 0;
            /// <summary>
            /// Initiation bytes written since the last reset or fallback; see
            /// NumFileInitiationBytesSent for the limit.
            /// </summary>
            private int _NumFileInitiationBytesSent = 0;

            //Used for program control in Port_DataReceived() after a
            //valid packet has been parsed to indicate that a new 
            //packet has not yet been confirmed.
            private bool ValidPacketReceived = false;
            /// <summary>
            /// Backing field of ReceiverNumConsecutiveNAKSent, whose setter applies the retry limit
            /// on each write.
            /// </summary>
            public int _ReceiverNumConsecutiveNAKSent = 0;
            /// <summary>
            /// While true, a block numbered one below the expected number is NAKed, not treated as
            /// a retransmission. A stray block 0 ahead of block 1 is therefore NAKed. It is cleared
            /// by the first valid packet.
            /// </summary>
            private bool ExpectingFirstPacket = true;

            /// <summary>
            /// Byte the initiation timer writes. ReceiverFileInitiationRoutine reads it directly,
            /// and the fallback switches it to NAK.
            /// </summary>
            private byte fileInitiationByteToSend;

            /// <summary>
            /// This byte is sent as the initial XMODEM file initiation request.  If this is XModem  checksum (__XModemVariant = XModemChecksum),
            /// this byte is NAK.  If this is XModem CRC or 1K (__XModemVariant = XModemCRC or XModem1K), this byte is C (0x43).  The receiver
            /// cannot know until after it receives a packet whether the variant is checksum or CRC.
            /// </summary>
            private byte FileInitiationByteToSend
            {
                //set in Receive considering _Variant
                get { return fileInitiationByteToSend; }
                set { fileInitiationByteToSend = value; }
            }

            /// <summary>
            /// Kept as a byte so it wraps from 255 to 0 after 256 packets, matching the one-byte
            /// block number on the wire.
            /// </summary>
            private byte BlockNumExpected = 0x01;
            /// <summary>
            /// Holds header-candidate bytes. ReceiverPacketBuilder prepends them to a read only
            /// when that read arrives in ReceiverHeaderSearch, and clears them when header search
            /// resumes or a complement matches.
            /// </summary>
            private byte[] Remainder = new byte[0];
            /// <summary>
            /// Payload bytes filled so far; one payload can span several reads.
            /// </summary>
            private int DataPacketNumBytesStored = 0;
            /// <summary>
            /// Created with InitialCrcValue.Zeros and used both to check received packets and to
            /// build outbound check bytes.
            /// </summary>
            private CRC16CCITT CRC = new CRC16CCITT(CRC16CCITT.InitialCrcValue.Zeros);
            /// <summary>
            /// Set by Abort. InnerYModemSend checks it after the initiation wait so no data goes
            /// out when the transfer has already ended.
            /// </summary>
            private bool Aborted = false;
            /// <summary>
            /// Wakes the sending thread. Port_DataReceived sets it on 'C', NAK or ACK, the packet
            /// watchdog sets it on timeout, and Abort sets it.
            /// </summary>
            private ManualResetEvent WaitForResponseFromReceiver = new ManualResetEvent(false);
            /// <summary>
            /// Set by Abort and checked by each send loop, so they stop after their current wait.
            /// </summary>
            private bool TerminateSend = false;
            /// <summary>
            /// True from InnerYModemSend's setup until the next Abort; AddToOutboundPacket throws
            /// while it is false.
            /// </summary>
            private bool SenderInitialized = false;
            /// <summary>
            /// Set by Port_DataReceived on ACK; TransmitPacket clears it before its retry loop.
            /// </summary>
            private bool PacketSuccessfullySent = false;
            /// <summary>
            /// Counts NAKs received since the last ACK and caps TransmitPacket's retries.
            /// </summary>
            private int _SenderConsecutiveRetryAttempts = 0;
            /// <summary>
            /// Set when a NAK answers the end-of-file byte; it ends EndFile's loop.
            /// </summary>
            private bool EndOfFileAcknowledgementReceived = false;

            /// <summary>
            /// This method attempts to send the remote receiver the cancellation notification a number of times so the cancellation is detected.
            /// This method will likely not return by the many retries until the batch frame is transmitted.  To remedy this situation, it might be
            /// desirable to put this method into a thread
            /// </summary>
            private void CancelFileTransfer()
            {
                // Abort stops the loops and timers and empties the port buffers first; then
                // _NumCancellationBytesToSend separate one-byte CAN writes follow, five with the
                // default.
                Abort();
                for (int i = 1; i <= _NumCancellationBytesToSend; i++)
                {
                    Port.Write(new[] { CAN }, 0, 1);
                }
                // UserCancelled is set after Abort, so TerminationReason reports the cancel.
                _TerminationReason = TerminationReasonEnum.UserCancelled;
            }
            /// <summary>
            /// Periodic timer that writes the initiation byte. It is created on the first Receive
            /// and stopped by the first incoming bytes or by Abort.
            /// </summary>
            private Timer ReceiverFileInitiationTimer;
            /// <summary>
            /// Writes a NAK each ReceiverTimeoutMillisec while a packet is awaited; each incoming
            /// read pushes it back.
            /// </summary>
            private Timer ReceiverNAKWatchdog;
            /// <summary>
            /// Payload length chosen from the header byte: Packet128NominalSize after SOH,
            /// Packet1024NominalSize after STX.
            /// </summary>
            private int ExpectedDataPacketSize;
            private byte BlockNumReceived;
            private byte BlockNumComplementCandidateReceived;
            /// <summary>
            /// The current read, with Remainder prepended when that applies; the indexes in
            /// ReceiverPacketBuilder refer to this array.
            /// </summary>
            private byte[] BytesToParse;
            /// <summary>
            /// Payload being filled. The same array is passed to PacketReceived, including one last
            /// time with endOfFileDetected true.
            /// </summary>
            private byte[] DataPacketReceived;
            /// <summary>
            /// Either one checksum byte or two CRC bytes, high byte first, possibly collected
            /// across reads.
            /// </summary>
            private byte[] ErrorCheck;
        #endregion

        #region Properties
        /// <summary>
        /// Setting it rebuilds the sender template, so packets started afterwards use the new size.
        /// Port_DataReceived and the initiation fallback both change it during a transfer.
        /// </summary>
        public YModem.Variants Variant
        {
            get { return _Variant; }
            set
            {
                _Variant = value;
                DefineDataPacketTemplate();
            }
        }
        public TerminationReasonEnum TerminationReason
        {
            get { return _TerminationReason; }   
        }
        #endregion

        #region Events
            //Delegate and event declarations
            public delegate void PacketReceivedEventHandler(YModem sender, byte[] packet, bool endOfFileDetected);
            /// <summary>
            /// Raised on the thread that delivers port data. A validated packet is reported when
            /// the parser next returns to header search, so only after the following byte arrives.
            /// One more report with endOfFileDetected true comes on EOT or EOF.
            /// </summary>
            public event PacketReceivedEventHandler PacketReceived;

    
        #endregion

        public int NumCancellationBytesReceived
        {
            get { return _NumCancellationBytesReceived; }
        }

        /// <summary>
        /// Resets all receiver state and picks NAK as the initiation byte for checksum mode, 'C'
        /// otherwise. It opens and empties the port, then starts the initiation timer with a due
        /// time of 0, so the first byte goes out at once and then every
        /// ReceiverFileInitiationRetryMillisec. It blocks until an ending path sets
        /// ReceiverUserBlock and returns TerminationReason, for example EndOfFile after EOT.
        /// </summary>
        public TerminationReasonEnum Receive(MemoryStream allDataReceivedBuffer = null)
        {

            _TerminationReason = TerminationReasonEnum.TransferStillActiveNotTerminated;
            Aborted = false;
            BlockNumExpected = 1;
            _NumFileInitiationBytesSent = 0;
            _NumCancellationBytesReceived = 0;
            Remainder = new byte[0];
            DataPacketNumBytesStored = 0;
            ExpectingFirstPacket = true;
            ValidPacketReceived = false;
            if (_Variant == Variants.XModemChecksum)
                FileInitiationByteToSend = NAK;
            else
                FileInitiationByteToSend = C;

            CurrentState = States.ReceiverFileInitiation;
            // Opens the port only if it is closed; discarding both buffers afterwards drops stale
            // bytes from an earlier exchange.
            if (!Port.IsOpen)
                Port.Open();

            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();

            AllDataReceivedBuffer = allDataReceivedBuffer;

            // take arbitration control away from altEth polling loop and give to YModemInner
            ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_RX_INNER);
            System.Console.WriteLine( "\n%%% YModemMod Ethernet Receive's Read Attach");

            //In case one is left running from the last receive call
            if (ReceiverFileInitiationTimer == null)
                ReceiverFileInitiationTimer = new Timer(ReceiverFileInitiationRoutine, null, 0, ReceiverFileInitiationRetryMillisec);
            else
                ReceiverFileInitiationTimer.Change(0, ReceiverFileInitiationRetryMillisec);

            // Reset before waiting so a Set left over from an earlier transfer cannot release this
            // call at once. The Reset after WaitOne leaves the event clear for the next call.
            ReceiverUserBlock.Reset();
            ReceiverUserBlock.WaitOne();
            ReceiverUserBlock.Reset();
            return TerminationReason;
        }
        /// <summary>
        /// Timer callback on a thread-pool thread. It writes the current initiation byte and
        /// increments the count through the property, which applies the attempt limit and the
        /// fallback.
        /// </summary>
        private void ReceiverFileInitiationRoutine(object notUsed)
        {
            Port.Write(new[] { fileInitiationByteToSend }, 0, 1);
            NumFileInitiationBytesSent++;
        }
        /// <summary>
        /// With the defaults, 241 'C' bytes go out, about a minute at 250 ms, before the count
        /// exceeds 240. The receiver then switches to NAK and checksum mode and restarts the count.
        /// Another 241 NAKs end the receive with FileInitiationTimeout. Without fallback, or when
        /// already sending NAK, the first time the limit is exceeded aborts.
        /// </summary>
        public int NumFileInitiationBytesSent
        {
            get { return _NumFileInitiationBytesSent; }
            private set
            {
                _NumFileInitiationBytesSent = value;
                if (_NumFileInitiationBytesSent > ReceiverFileInitiationMaxAttempts)
                {
                    if (fileInitiationByteToSend == C && ReceiverFallBackAllowed)
                    {
                        fileInitiationByteToSend = NAK;
                        Variant = Variants.XModemChecksum;
                        _NumFileInitiationBytesSent = 0;
                    }
                    else
                    {
                        Abort();
                        _TerminationReason = TerminationReasonEnum.FileInitiationTimeout;
                        ReceiverUserBlock.Set();
                    }
                }
            }
        }
 
        /// <summary>
        /// Main handler for the inner phases in both directions. It drains the port, logging the
        /// bytes as text and as hex when the sender is an IYModemPort, then dispatches on
        /// CurrentState. Receiver states feed ReceiverPacketBuilder and push back the NAK watchdog.
        /// Sender states watch for CAN runs and for 'C', NAK or ACK, and wake the sending thread.
        /// Bytes arriving while Inactive reach the default case, which only asserts.
        /// </summary>
        public void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int numBytes;
            byte[] freshBytes;

            //Move the incoming bytes into a newly allocated array
            IYModemPort s = sender as IYModemPort;
            // A sender that is not an IYModemPort is read as a SerialPort.
            if (s == null)
            {
                SerialPort sp = sender as SerialPort;
                numBytes = sp.BytesToRead;
                freshBytes = new byte[numBytes];
                sp.Read(freshBytes, 0, numBytes);
            }
            else
            {
                IYModemPort s2 = sender as IYModemPort;
                numBytes = s2.BytesToRead;
                freshBytes = new byte[numBytes];
                s2.Read(freshBytes, 0, numBytes);
                string hexString = Encoding.ASCII.GetString(freshBytes, 0, numBytes);

                // Each byte adds three characters, for example 0x06 becomes "06 ".
                StringBuilder hex = new StringBuilder(freshBytes.Length * 2);
                foreach (byte b in freshBytes)
                {
                    hex.AppendFormat("{0:x2}", b);
                    hex.AppendFormat(" ");
                }
                string HexString = hex.ToString();

                LogClass.LogFile(LogClass.LogFilter.LEVEL_5, hexString, "", LogClass.LogType.CUSTOMER_SITE);
                LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "\n", "", LogClass.LogType.CUSTOMER_SITE);
                LogClass.LogFile(LogClass.LogFilter.LEVEL_5, HexString, "", LogClass.LogType.CUSTOMER_SITE);
                LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "---------------------------------------------------------------------------------------------------------------------------------------------------\n\n", "", LogClass.LogType.CUSTOMER_SITE);

            }

            //Act on the incoming bytes considering the current state
            if (numBytes > 0)
            {
                #region Receiver methods
                switch (CurrentState)
                {
                    // The first bytes of any kind stop the initiation timer and start the NAK
                    // watchdog. Those bytes are then parsed as the start of a packet.
                    case States.ReceiverFileInitiation:
                        if (ReceiverFileInitiationTimer != null)
                            ReceiverFileInitiationTimer.Change(-1, -1);

                        if (ReceiverNAKWatchdog == null)
                            ReceiverNAKWatchdog = new Timer(NAKNag, null, ReceiverTimeoutMillisec, ReceiverTimeoutMillisec);
                        else
                            ReceiverNAKWatchdog.Change(ReceiverTimeoutMillisec, ReceiverTimeoutMillisec);

                        CurrentState = States.ReceiverHeaderSearch;
                        ReceiverPacketBuilder(freshBytes);
                        break;
                    // Any read during packet assembly counts as activity and resets the
                    // consecutive NAK count to 0, even when it does not complete a packet.
                    case States.ReceiverHeaderSearch:
                    case States.ReceiverBlockNumSearch:
                    case States.ReceiverBlockNumComplementSearch:
                    case States.ReceiverDataBytesSearch:
                    case States.ReceiverErrorCheckSearch:
                        ResetNAKWatchdog();
                        ReceiverPacketBuilder(freshBytes);
                        break;
                    #endregion

                    #region Sender methods
                    // A 'C' while in checksum mode moves the sender to XModem1K, and any NAK
                    // forces checksum, so NAK wins when both appear; a 'C' under XModemCRC keeps
                    // CRC. Changing the state before setting the event means bytes arriving before
                    // the first packet is sent are only checked for CAN.
                    case States.SenderAwaitingFileInitiation:
                        ResetReceiverStillAliveWatchdog();
                        if (!DetectCancellation(freshBytes))
                        {
                            if ((Array.IndexOf(freshBytes, C) > -1) || (Array.IndexOf(freshBytes, NAK) > -1))
                            {
                                if (_Variant == Variants.XModemChecksum && Array.IndexOf(freshBytes, C) > -1)
                                    Variant = Variants.XModem1K;
                                if (Array.IndexOf(freshBytes, NAK) > -1)
                                    Variant = Variants.XModemChecksum;
                                CurrentState = States.SenderAlertForPossibleCancellation;
                                WaitForResponseFromReceiver.Set();
                            }
                        }
                        break;

                    // ACK is tested before NAK. On ACK, the response watchdog is pushed back, the
                    // retry count is cleared and the block number advances, wrapping from 255 to
                    // 0. A NAK only increments the retry count, and TransmitPacket resends while
                    // that count is under MaxSenderRetries.
                    case States.SenderPacketSent:
                        ResetReceiverStillAliveWatchdog();
                        if (!DetectCancellation(freshBytes))
                        {
                            if (Array.IndexOf(freshBytes, ACK) > -1)
                            {
                                ResetSenderPacketResponseWatchdog();
                                _SenderConsecutiveRetryAttempts = 0;
                                PacketSuccessfullySent = true;
                                _BlockNumToSend++;
                                WaitForResponseFromReceiver.Set();
                            }
                            else if (Array.IndexOf(freshBytes, NAK) > -1)
                            {
                                ResetSenderPacketResponseWatchdog();
                                _SenderConsecutiveRetryAttempts++;
                                WaitForResponseFromReceiver.Set();
                            }
                        }
                        break;
  
                        // Between packets only CAN runs matter; other bytes are ignored.
                        case States.SenderAlertForPossibleCancellation:
                            ResetReceiverStillAliveWatchdog();
                            DetectCancellation(freshBytes);
                            //Do nothing else
                            break;

                        // A NAK after the end-of-file byte counts as its acknowledgement: EOT is
                        // written again and the state moves to TbbSendBatchState_1. The event is
                        // not set here, so EndFile's wait goes on until the next read reaches
                        // TbbSendBatchState_1 or the inactivity watchdog aborts.
                        case States.SenderAwaitingEndOfFileConfirmation:
                            ResetReceiverStillAliveWatchdog();
                            if (!DetectCancellation(freshBytes))
                            {
                                if (Array.IndexOf(freshBytes, NAK) > -1)
                                {
                                    EndOfFileAcknowledgementReceived = true;
                                    Port.Write(new[] { EOT }, 0, 1);
                                    CurrentState = States.TbbSendBatchState_1;
                                    #endregion
                                }
                            }


                            break;
                        // Whatever arrives after the second EOT, this waits 250 ms, fires the
                        // final block-0 step and calls Abort. Abort sets Inactive and releases
                        // EndFile's wait.
                        case States.TbbSendBatchState_1:
                            System.Threading.Thread.Sleep(250);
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
        /// <summary>
        /// Pushes the NAK timer a full ReceiverTimeoutMillisec, 10 s by default, into the future
        /// and clears the consecutive NAK count through the property.
        /// </summary>
        private void ResetNAKWatchdog()
        {
            if (ReceiverNAKWatchdog != null)
                ReceiverNAKWatchdog.Change(ReceiverTimeoutMillisec, ReceiverTimeoutMillisec);

            ReceiverNumConsecutiveNAKSent = 0;
        }
        /// <summary>
        /// Timer callback. With the defaults it writes a NAK after each 10 s of silence, and ten in
        /// a row without incoming bytes, about 100 s, end the receive with TooManyRetries.
        /// </summary>
        private void NAKNag(object notUsed)
        {
            SendNAK();
        }
        private void SendNAK()
        {
            Port.Write(new[] { NAK }, 0, 1);
            ReceiverNumConsecutiveNAKSent++;

        }
        /// <summary>
        /// An ACK clears the consecutive NAK count.
        /// </summary>
        private void SendACK()
        {
            Port.Write(new[] { ACK }, 0, 1);
            ReceiverNumConsecutiveNAKSent = 0;
        }
        /// <summary>
        /// Each write checks the limit, so NAKs from ValidatePacket and from the watchdog share one
        /// budget. Reaching ReceiverMaxConsecutiveRetries, 10 by default, aborts and releases
        /// Receive with TooManyRetries.
        /// </summary>
        public int ReceiverNumConsecutiveNAKSent
        {
            get
            {
                return _ReceiverNumConsecutiveNAKSent;
            }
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
        /// <summary>
        /// Incremental parser that walks BytesToParse through the header, block number, complement,
        /// data and check states. CurrentState, DataPacketReceived and ErrorCheck persist between
        /// calls, so a packet split over several reads resumes where it stopped.
        /// BytesAlreadyParsedSinceLastCallback marks the next byte to consume in the later states,
        /// while i is where the next header search starts.
        /// </summary>
        private void ReceiverPacketBuilder(byte[] freshBytes)
        {
            if (freshBytes.Length == 0)
                return;

            //Prepend anything left over from a previously incomplete packet to the byte array if appropriate
            if (Remainder.Length > 0 && CurrentState == States.ReceiverHeaderSearch)
                BytesToParse = CombineArrays(Remainder, freshBytes);
            else
                BytesToParse = freshBytes;

            // The loop ends when either index reaches the end of the buffer. A header search that
            // finds no SOH or STX returns early and drops the rest of the read.
            int BytesAlreadyParsedSinceLastCallback = 0;
            int i = 0;              //Index for the current parsing location
            while (i < BytesToParse.Length && BytesAlreadyParsedSinceLastCallback < BytesToParse.Length)
            {
                int soHIndex, stXIndex, potentialSOHIndex;

                #region Current state is ReceiverHeaderSearch
                if (CurrentState == States.ReceiverHeaderSearch)
                {
                    if (Remainder.Length > 0)
                        Remainder = new byte[0];

                    // An EOT or EOF byte at a header position ends the receive. The reply is NAK
                    // over Ethernet and ACK over serial. The last valid packet is reported with
                    // endOfFileDetected true before Receive is released.
                    if (BytesToParse[i] == EOT || BytesToParse[i] == EOF)	//End of file received
                    {
                        switch (_PortType)
                        {
                            case PortType.Ethernet:
                                SendNAK();
                                break; 
                            case PortType.Serial:
                                SendACK();
                                break;
                            default:
                                Debug.Assert(false, "Unhandled type: " , _PortType.ToString());
                                break;
                        }
                        
                        Abort();
                        _TerminationReason = TerminationReasonEnum.EndOfFile;
                        if (PacketReceived != null && ValidPacketReceived && DataPacketReceived != null && DataPacketReceived.Length > 0)
                            PacketReceived(this, DataPacketReceived, true);
                        ReceiverUserBlock.Set();
                        return;
                    }

                    // The packet validated on the previous pass is reported here, on the return to
                    // header search. ValidPacketReceived is then cleared so it is reported only
                    // once.
                    if (PacketReceived != null && ValidPacketReceived && DataPacketReceived != null && DataPacketReceived.Length > 0)
                        PacketReceived(this, DataPacketReceived, false);

                    ValidPacketReceived = false;

                    // With the default requirement of 1, a single CAN at a header position aborts
                    // with CancelNotificationReceived. With 2, a CAN followed by any other byte
                    // resets the run to 0.
                    if (_NumCancellationBytesRequired > 0)
                    {
                        if (BytesToParse[i] == CAN)
                        {
                            _NumCancellationBytesReceived++;
                            if (_NumCancellationBytesReceived >= _NumCancellationBytesRequired)
                            {
                                Abort();
                                _TerminationReason = TerminationReasonEnum.CancelNotificationReceived;
                                ReceiverUserBlock.Set();
                                return;
                            }
                            i++;
                            continue;
                        }
                        else
                        {
                            _NumCancellationBytesReceived = 0;
                        }
                    }

                    // Bytes before the next SOH are skipped. If the read holds no SOH, its rest is
                    // dropped, and since Remainder was just cleared, the next read starts a fresh
                    // search.
                    if (_Variant == Variants.XModemChecksum || _Variant == Variants.XModemCRC)
                    {
                        //Find index of next SOH byte beginning a packet
                        soHIndex = Array.IndexOf(BytesToParse, SOH, i);
                        if (soHIndex == -1)	//Let's wait to see if the next callback provides the SOH
                            return;

                        if (soHIndex > -1)
                        {
                            i = soHIndex + 1;
                            ExpectedDataPacketSize = _Packet128NominalSize;
                            BytesAlreadyParsedSinceLastCallback = soHIndex + 1;
                            CurrentState = States.ReceiverBlockNumSearch;
                            continue;
                        }
                    }
                    else if (_Variant == Variants.XModem1K)
                    {
                        //Find index of next STX or SOH byte beginning a packet
                        stXIndex = Array.IndexOf(BytesToParse, STX, i);
                        soHIndex = Array.IndexOf(BytesToParse, SOH, i);
                        // Whichever of STX and SOH comes first sets the payload size. For example,
                        // SOH at index 4 and STX at index 9 give a 128-byte packet starting at 4.
                        int nextIndex = 0;
                        if (stXIndex > -1 && soHIndex > -1)
                        {
                            if (stXIndex <= soHIndex)
                            {
                                ExpectedDataPacketSize = _Packet1024NominalSize;
                                nextIndex = stXIndex;
                            }
                            else
                            {
                                ExpectedDataPacketSize = _Packet128NominalSize;
                                nextIndex = soHIndex;
                            }
                        }
                        else if (stXIndex > -1)
                        {
                            ExpectedDataPacketSize = _Packet1024NominalSize;
                            nextIndex = stXIndex;
                        }
                        else if (soHIndex > -1)
                        {
                            ExpectedDataPacketSize = _Packet128NominalSize;
                            nextIndex = soHIndex;
                        }
                        else
                        {
                            return;
                        }

                        i = nextIndex + 1;
                        BytesAlreadyParsedSinceLastCallback = nextIndex + 1;
                        CurrentState = States.ReceiverBlockNumSearch;
                        continue;
                    }
                }
                #endregion

                #region Current state is ReceiverBlockNumSearch
                // Takes the byte after the header as the block number. If that byte is itself a
                // header byte, it is also held in Remainder. Header search then restarts from this
                // same index when the complement fails, so the byte can open a new packet.
                if (CurrentState == States.ReceiverBlockNumSearch)
                {
                    BlockNumReceived = BytesToParse[BytesAlreadyParsedSinceLastCallback];
                    if (((_Variant == Variants.XModemChecksum || _Variant == Variants.XModemCRC) && BlockNumReceived == SOH) || (_Variant == Variants.XModem1K && (BlockNumReceived == SOH || BlockNumReceived == STX)))
                    {
                        Remainder = new byte[] { BlockNumReceived };
                    }
                    BytesAlreadyParsedSinceLastCallback++;
                    CurrentState = States.ReceiverBlockNumComplementSearch;
                    continue;
                }
                #endregion

                #region Current state is ReceiverBlockNumComplementSearch
                // The complement is valid when block plus complement is 255, for example block
                // 0x03 needs 0xFC. A match allocates a fresh payload buffer of
                // ExpectedDataPacketSize.
                if (CurrentState == States.ReceiverBlockNumComplementSearch)
                {
                    BlockNumComplementCandidateReceived = BytesToParse[BytesAlreadyParsedSinceLastCallback];
                    if (BlockNumComplementCandidateReceived == (byte)(0xff - BlockNumReceived))
                    {
                        if (Remainder.Length > 0)
                            Remainder = new byte[0];

                        DataPacketReceived = new byte[ExpectedDataPacketSize];
                        DataPacketNumBytesStored = 0;

                        BytesAlreadyParsedSinceLastCallback++;
                        CurrentState = States.ReceiverDataBytesSearch;
                        continue;
                    }
                    else
                    {
                        if (Remainder.Length > 0 || (((_Variant == Variants.XModemChecksum || _Variant == Variants.XModemCRC) && BlockNumReceived == SOH)) || (_Variant == Variants.XModem1K && (BlockNumReceived == SOH || BlockNumReceived == STX)))
                        {
                            Remainder = CombineArrays(Remainder, new[] { BlockNumComplementCandidateReceived });
                        }
                        // On a mismatch, header search resumes at i, the block-number byte, so
                        // only the bytes before the next header are lost.
                        CurrentState = States.ReceiverHeaderSearch;
                        continue;
                    }
                }
                #endregion

                #region Current state is ReceiverDataBytesSearch
                // Copies as much of the payload as this read holds. For example, with 128
                // expected, 100 stored and 50 bytes left in the read, 28 are copied and 22 remain
                // for the check state. If the read runs out first, the loop ends and the next read
                // resumes here from index 0.
                if (CurrentState == States.ReceiverDataBytesSearch)
                {
                    int numActualBytesLeftInCurrentPacket = BytesToParse.Length - BytesAlreadyParsedSinceLastCallback;
                    int numBytesExpected = DataPacketReceived.Length - DataPacketNumBytesStored;
                    int numBytesToStoreThisCallback;
                    if (numActualBytesLeftInCurrentPacket < numBytesExpected)
                        numBytesToStoreThisCallback = numActualBytesLeftInCurrentPacket;
                    else
                        numBytesToStoreThisCallback = numBytesExpected;

                    Array.Copy(BytesToParse, BytesAlreadyParsedSinceLastCallback, DataPacketReceived, DataPacketNumBytesStored, numBytesToStoreThisCallback);

                    DataPacketNumBytesStored += numBytesToStoreThisCallback;
                    BytesAlreadyParsedSinceLastCallback += numBytesToStoreThisCallback;

                    if (DataPacketNumBytesStored >= ExpectedDataPacketSize)
                    {
                        CurrentState = States.ReceiverErrorCheckSearch;
                        ErrorCheck = new byte[0];
                    }

                    continue;
                }
                #endregion

                #region Current state is ReceiverErrorCheckSearch
                // Checksum mode needs one byte; the CRC modes gather two, high byte first,
                // possibly across reads. After validation, i moves past the last check byte, so
                // header search resumes right after the packet.
                if (CurrentState == States.ReceiverErrorCheckSearch)
                {
                    if (_Variant == Variants.XModemChecksum)
                    {
                        ErrorCheck = new[] { BytesToParse[BytesAlreadyParsedSinceLastCallback] };
                        ValidatePacket();
                        i = BytesAlreadyParsedSinceLastCallback + 1;
                        CurrentState = States.ReceiverHeaderSearch;
                        continue;
                    }
                    else
                    {
                        if (ErrorCheck.Length < 2)
                        {
                            ErrorCheck = CombineArrays(ErrorCheck, new[] { BytesToParse[BytesAlreadyParsedSinceLastCallback] });
                        }
                        if (ErrorCheck.Length >= 2)
                        {
                            ValidatePacket();
                            i = BytesAlreadyParsedSinceLastCallback + 1;
                            CurrentState = States.ReceiverHeaderSearch;
                        }
                        else
                        {
                            BytesAlreadyParsedSinceLastCallback++;
                        }
                        continue;
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// The expected block with a good check is appended to AllDataReceivedBuffer, ACKed, and
        /// advances BlockNumExpected. After the first packet, the previous block number is taken as
        /// a retransmission: it is ACKed and its data dropped. Anything else, including a bad
        /// check, is NAKed. For example, while expecting 5, block 4 gets ACK with nothing stored
        /// and block 7 gets NAK.
        /// </summary>
        private void ValidatePacket()
        {
            if (BlockNumReceived == BlockNumExpected)
            {
                if (ValidateChecksum())
                {
                    BlockNumExpected++;
                    ExpectingFirstPacket = false;
                    if (AllDataReceivedBuffer != null)
                        AllDataReceivedBuffer.Write(DataPacketReceived, 0, DataPacketReceived.Length);
                    ValidPacketReceived = true;
                    SendACK();
                }
                else
                {
                    SendNAK();
                    ValidPacketReceived = false;
                }
            }
            else
            {
                if (!ExpectingFirstPacket && (BlockNumReceived == (byte)(BlockNumExpected - 1)))	// retransmission
                {
                    SendACK();
                    ValidPacketReceived = false;
                }
                else
                {
                    SendNAK();
                    ValidPacketReceived = false;
                }
            }
        }

        /// <summary>
        /// Checksum mode compares the one-byte sum. CRC and 1K compare the payload's CRC with the
        /// two received bytes read high byte first; any other variant fails.
        /// </summary>
        private bool ValidateChecksum()
        {
            switch (_Variant)
            {
                case Variants.XModemChecksum:
                    byte checkSumComputed = CheckSum(DataPacketReceived);
                    if (checkSumComputed == ErrorCheck[0])
                        return true;
                    return false;
                case Variants.XModemCRC:
                case Variants.XModem1K:
                    ushort crcComputed = CRC.ComputeChecksum(DataPacketReceived);
                    ushort errorCheckCRC = BytesToUShort(ErrorCheck[0], ErrorCheck[1]);
                    if (crcComputed == errorCheckCRC)
                    {
                        LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "[[ACK]]\n", "",LogClass.LogType.CUSTOMER_SITE);
                        return true;
                    }
                    LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "[[NAK]]\n", "",LogClass.LogType.CUSTOMER_SITE);
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// For example, 0x12 and 0x34 give 0x1234. UShortToBytes is the inverse, so sending and
        /// receiving agree on high-byte-first order.
        /// </summary>
        private ushort BytesToUShort(byte highByte, byte lowByte)
        {
            return (ushort)(((int)highByte << 8) + (int)lowByte);
        }
        private byte[] UShortToBytes(ushort val)
        {
            byte highByte = (byte)(val / 256);
            byte lowByte = (byte)(val % 256);
            return new[] { highByte, lowByte };
        }

        /// <summary>
        /// In the default unchecked context, byte addition wraps modulo 256, so 0xF0 plus 0x20
        /// gives 0x10, the XMODEM arithmetic checksum.
        /// </summary>
        private byte CheckSum(byte[] seq)
        {
            byte sum = 0;
            for (int i = 0; i < seq.Length; i++)
            {
                sum += (byte)seq[i];
            }
            return sum;
        }
        /// <summary>
        /// Common ending for both directions. It sets Inactive, marks the sender stopped, steps the
        /// arbiter from an inner mode back to the matching outer mode, releases the sending thread,
        /// stops all four timers and empties the port buffers. It sets neither TerminationReason
        /// nor ReceiverUserBlock; most callers set these right after it.
        /// </summary>
        private void Abort()
        {
            CurrentState = States.Inactive;

            TerminateSend = true;
            SenderInitialized = false;

            Aborted = true;

            // Any other arbiter mode, such as DIRECT or YMODEM_RX_OUTER, reaches the default case,
            // which only asserts in debug builds.
            switch(((EthernetPort)_TargetPort).GetArbiter())
            {
                case EthernetPort.ArbiterMode.YMODEM_TX_INNER:
                    ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_TX_OUTER);
                    break;
                case EthernetPort.ArbiterMode.YMODEM_RX_INNER:
                    ((EthernetPort)_TargetPort).SetArbiter(EthernetPort.ArbiterMode.YMODEM_RX_OUTER);

                    break;

                case EthernetPort.ArbiterMode.YMODEM_TX_OUTER:
                    // nothing to do
                    break;

                default:
                    Debug.Assert(false,"This arbiter mode is not currently handled");
                    break;

            }
            System.Console.WriteLine( "\n%%% YModemMod Ethernet Read Detach");

            //Unblock any blocking call in the users thread
            WaitForResponseFromReceiver.Set();

            //Stop the watchdogs/timers
            if (ReceiverNAKWatchdog != null)
                ReceiverNAKWatchdog.Change(-1, -1);
            if (ReceiverFileInitiationTimer != null)
                ReceiverFileInitiationTimer.Change(-1, -1);
            if (SenderPacketResponseWatchdog != null)
                SenderPacketResponseWatchdog.Change(-1, -1);
            if (ReceiverStillAliveWatchdog != null)
                ReceiverStillAliveWatchdog.Change(-1, -1);

            // Drops any bytes still queued from the ended transfer before the port is used again.
            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();
        }

        /// <summary>
        /// Builds a payload-sized array filled with PaddingByte: by default 1024 bytes for XModem1K
        /// and 128 otherwise. Each outbound packet starts as a copy of it, so the unused tail of
        /// the last packet holds PaddingByte, which is 0x1A unless the constructor was given
        /// another value.
        /// </summary>
        private void DefineDataPacketTemplate()
        {
            int PacketNominalSize;
            if (_Variant == Variants.XModem1K)
                PacketNominalSize = _Packet1024NominalSize;
            else
                PacketNominalSize = _Packet128NominalSize;

            SenderDataPacketMasterTemplate = new byte[PacketNominalSize];
            for (int i = 0; i < SenderDataPacketMasterTemplate.Length; i++)
                SenderDataPacketMasterTemplate[i] = PaddingByte;
        }
        private byte[] SenderDataPacketMasterTemplate;
        /// <summary>
        /// Wakes TransmitPacket when no reply arrives within SenderPacketRetryTimeoutMillisec while
        /// in SenderPacketSent.
        /// </summary>
        private Timer SenderPacketResponseWatchdog = null;
        /// <summary>
        /// Aborts the send with NoResponseFromReceiver after SendInactivityTimeoutMillisec with no
        /// incoming bytes in any sender state.
        /// </summary>
        private Timer ReceiverStillAliveWatchdog = null;

        /// <summary>
        /// Packet being filled. It is null between packets, so the next one starts from a fresh
        /// copy of the template.
        /// </summary>
        private byte[] DataPacketToSend;
        /// <summary>
        /// Advanced in Port_DataReceived on ACK; as a byte it wraps from 255 to 0.
        /// </summary>
        private byte _BlockNumToSend = 0x01;
        /// <summary>
        /// Read only when the template is rebuilt, so a later change takes effect on the next
        /// Variant or size change.
        /// </summary>
        public byte PaddingByte;
        /// <summary>
        /// Written by EndFile to end the data phase; 0x04, EOT, by default.
        /// </summary>
        public byte EndOfFileByteToSend;
        public byte BlockNumToSend
        {
            get { return _BlockNumToSend; }
        }

        //This method always adds padding bytes to the last block in the file
        public int InnerYModemSend(byte[] dataToSend = null)
        {
            // Resets sender state, starts both watchdogs, then blocks until the receiver's 'C' or
            // NAK, or an Abort, sets WaitForResponseFromReceiver. With data, it packs everything
            // through AddToOutboundPacket and finishes with EndFile unless the send was stopped.
            // The return counts acknowledged user bytes: 300 bytes in 128-byte packets return 300
            // once all three packets are ACKed.
            _TerminationReason = TerminationReasonEnum.TransferStillActiveNotTerminated;
            Aborted = false;
            _BlockNumToSend = 0x01; //Starting at 1 because 0 was already sent, signalling beginning (0 also could be signalling end of a different file, but not this one)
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
            if (!Port.IsOpen)
                Port.Open();

            Port.DiscardInBuffer();
            Port.DiscardOutBuffer();

            if (ReceiverStillAliveWatchdog == null)
                ReceiverStillAliveWatchdog = new Timer(ReceiverStillAliveWatchdogRoutine, null, SendInactivityTimeoutMillisec, SendInactivityTimeoutMillisec);
            else
                ReceiverStillAliveWatchdog.Change(SendInactivityTimeoutMillisec, SendInactivityTimeoutMillisec);

            // Both timers are created once and reused, and both start counting before the
            // initiation wait. A receiver that stays silent for SendInactivityTimeoutMillisec
            // therefore aborts the send.
            if (SenderPacketResponseWatchdog == null)
                SenderPacketResponseWatchdog = new Timer(SenderPacketResponseWatchdogRoutine, null, SenderPacketRetryTimeoutMillisec, SenderPacketRetryTimeoutMillisec);
            else
                SenderPacketResponseWatchdog.Change(SenderPacketRetryTimeoutMillisec, SenderPacketRetryTimeoutMillisec);

            System.Console.WriteLine( "\n%%% YModemMod Ethernet Send's Read Attach");

            WaitForResponseFromReceiver.WaitOne();
            // Reset straight away so the next wait, in TransmitPacket, starts clear.
            WaitForResponseFromReceiver.Reset();
            // Aborted is checked because an Abort during the wait, from a timeout or a CAN run,
            // also sets the event.
            if (dataToSend != null && !Aborted)
            {
                AddToOutboundPacket(dataToSend);
                if (!TerminateSend)
                    EndFile();
                return _TotalUserDataBytesSent;
            }
            return 0;
        }

        public int TotalUserDataBytesPacketized
        {
            get { return _TotalUserDataBytesPacketized; }
        }

        /// <summary>
        /// Counts only bytes in acknowledged packets; TotalUserDataBytesPacketized also counts
        /// bytes copied into a packet not yet confirmed.
        /// </summary>
        public int TotalUserDataBytesSent
        {
            get { return _TotalUserDataBytesSent; }
        }

        //This method is called after Send(), or will throw an exception
        //Returns number of bytes successfully transmitted
        public int AddToOutboundPacket(byte[] dataToSend)
        {
            //Because TotalUserDataBytesSent wouldn't have been updated otherwise
            int NumUserDataBytesSentInThisCall = 0;

            if (!SenderInitialized)
            {
                throw new ArgumentException("The XMODEM.Send() method must first be called before XMODEM.AddToOutboundPacket() is used.");
            }

            // Fills packets from dataToSend and transmits each as soon as it is full. A partial
            // tail stays in DataPacketToSend for EndFile or a later call. For example, 300 bytes
            // at 128 per packet sends two packets and leaves 44 bytes buffered.
            int RangeOfBytesToSend = 0;
            while (RangeOfBytesToSend < dataToSend.Length && !TerminateSend)
            {
                if (DataPacketToSend == null)
                {
                    if (_Variant == Variants.XModem1K)
                        DataPacketToSend = new byte[_Packet1024NominalSize];
                    else
                        DataPacketToSend = new byte[_Packet128NominalSize];
                    Array.Copy(SenderDataPacketMasterTemplate, DataPacketToSend, DataPacketToSend.Length);
                }
                int NumBytesRemainingInMessage = dataToSend.Length - RangeOfBytesToSend;
                int NumBytesRemainingInPacket = DataPacketToSend.Length - NumUserDataBytesAddedToCurrentPacket;
                int NumBytesToIncludeThisCallback;
                if (NumBytesRemainingInPacket < NumBytesRemainingInMessage)
                    NumBytesToIncludeThisCallback = NumBytesRemainingInPacket;
                else
                    NumBytesToIncludeThisCallback = NumBytesRemainingInMessage;

                Array.Copy(dataToSend, RangeOfBytesToSend, DataPacketToSend, NumUserDataBytesAddedToCurrentPacket, NumBytesToIncludeThisCallback);
                NumUserDataBytesAddedToCurrentPacket += NumBytesToIncludeThisCallback;
                RangeOfBytesToSend += NumBytesToIncludeThisCallback;
                _TotalUserDataBytesPacketized += NumBytesToIncludeThisCallback;
                if (NumUserDataBytesAddedToCurrentPacket >= DataPacketToSend.Length)
                {
                    TransmitPacket();
                    // A failed packet ends the send with TooManyRetries, unless TerminateSend
                    // shows an Abort stopped it; that Abort's caller has set its own reason.
                    if (PacketSuccessfullySent)
                    {
                        _TotalUserDataBytesSent += NumBytesToIncludeThisCallback;
                        NumUserDataBytesSentInThisCall += NumBytesToIncludeThisCallback;
                        NumUserDataBytesAddedToCurrentPacket = 0;
                        DataPacketToSend = null;
                    }
                    else if (!TerminateSend)
                    {
                        Abort();
                        _TerminationReason = TerminationReasonEnum.TooManyRetries;
                        break;
                    }
                }
            }
            return NumUserDataBytesSentInThisCall;
        }

        /// <summary>
        /// Fill level of DataPacketToSend, carried across AddToOutboundPacket calls and read by
        /// EndFile.
        /// </summary>
        private int NumUserDataBytesAddedToCurrentPacket = 0;

        public int SenderConsecutiveRetryAttempts
        {
            get { return _SenderConsecutiveRetryAttempts; }
        }


        /// <summary>
        /// Computes the check bytes once, then writes header, block number, complement, payload and
        /// check on each attempt and waits for a reply. It loops until an ACK, until NAKs bring the
        /// retry count to MaxSenderRetries, or until the send is stopped. For example, block 3 in
        /// CRC mode goes out as 01 03 FC, the 128 payload bytes and two CRC bytes.
        /// </summary>
        private void TransmitPacket()
        {
            byte[] errorCheck;
            if (_Variant == YModem.Variants.XModemChecksum)
            {
                errorCheck = new[] { CheckSum(DataPacketToSend) };
            }
            else
            {
                ushort crc16 = CRC.ComputeChecksum(DataPacketToSend);
                errorCheck = UShortToBytes(crc16);
            }
            byte SOHorSTX;

            if (_Variant == YModem.Variants.XModem1K)
                SOHorSTX = STX;
            else
                SOHorSTX = SOH;

            PacketSuccessfullySent = false;
            while (!PacketSuccessfullySent && _SenderConsecutiveRetryAttempts < MaxSenderRetries && !TerminateSend)
            {
                Port.Write(new[] { SOHorSTX }, 0, 1);
                Port.Write(new[] { _BlockNumToSend }, 0, 1);
                Port.Write(new[] { (byte)(0xff - _BlockNumToSend) }, 0, 1);
                Port.Write(DataPacketToSend, 0, DataPacketToSend.Length);
                // The event is reset and the state set to SenderPacketSent before the check bytes,
                // the last part of the packet, are written. A reply that arrives during that write
                // is then seen as a response to this packet.
                WaitForResponseFromReceiver.Reset();
                CurrentState = States.SenderPacketSent;
                Port.Write(errorCheck, 0, errorCheck.Length);
                WaitForResponseFromReceiver.WaitOne();
                WaitForResponseFromReceiver.Reset();

                // Back to SenderAlertForPossibleCancellation, so bytes arriving between attempts
                // or packets are only checked for CAN.
                CurrentState = States.SenderAlertForPossibleCancellation;
            }
        }

        /// <summary>
        /// Counts the CAN run from the first CAN in this read, continuing a run carried over from
        /// earlier reads. A run reaching NumCancellationBytesRequired aborts with
        /// CancelNotificationReceived and returns true. A read with no CAN resets the run. For
        /// example, with 2 required, a read of 18 and then a read of 18 06 aborts on the second
        /// read's first byte.
        /// </summary>
        private bool DetectCancellation(byte[] recv)
        {
            if (NumCancellationBytesRequired > 0)
            {
                int index = Array.IndexOf(recv, CAN);

                if (index > -1)
                {
                    for (int i = index; i < recv.Length; i++)
                    {
                        if (recv[i] == CAN)
                            _NumCancellationBytesReceived++;
                        else
                            _NumCancellationBytesReceived = 0;

                        if (_NumCancellationBytesReceived >= NumCancellationBytesRequired)
                        {
                            Abort();
                            _TerminationReason = TerminationReasonEnum.CancelNotificationReceived;
                            return true;
                        }
                    }
                }
                else
                {
                    _NumCancellationBytesReceived = 0;
                }
            }
            return false;
        }

        private int _TotalUserDataBytesPacketized = 0;
        private int _TotalUserDataBytesSent = 0;
        public int EndFile()
        {
            // The partial last packet goes out padded. Its user bytes are counted as sent once it
            // is acknowledged, and the send ends if it is not.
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
            // From here, Port_DataReceived treats a NAK as confirmation of the end-of-file byte.
            CurrentState = States.SenderAwaitingEndOfFileConfirmation;
            int numEndOfFileRetries = 0;
            // The end-of-file byte is written at most MaxSenderRetries + 1 times, 11 with the
            // defaults. Each wait ends only on a NAK handled in Port_DataReceived, or on Abort,
            // which also ends the loop.
            while (!EndOfFileAcknowledgementReceived && numEndOfFileRetries <= MaxSenderRetries && !TerminateSend)
            {
                // Reset before each write so only events after this write end the wait.
                WaitForResponseFromReceiver.Reset();
                Port.Write(new[] { EndOfFileByteToSend }, 0, 1);
                numEndOfFileRetries++;
                WaitForResponseFromReceiver.WaitOne();
            }
            // Returns the user bytes in the final partial packet, for example 44 for a 300-byte
            // file in 128-byte packets, or 0 when the data filled whole packets.
            if (EndOfFileAcknowledgementReceived)
            {
                Abort();
                _TerminationReason = TerminationReasonEnum.EndOfFile;
                return NumUserDataBytesAddedToCurrentPacket;
            }
            else
            {
                Abort();
                _TerminationReason = TerminationReasonEnum.TooManyRetries;
                return 0;
            }
        }

        /// <summary>
        /// The tick wakes TransmitPacket only while a packet is awaiting its reply and is ignored
        /// in other states. PacketSuccessfullySent stays false and the retry count is unchanged, so
        /// the same packet is written again.
        /// </summary>
        private void SenderPacketResponseWatchdogRoutine(object notUsed)
        {
            if (CurrentState == YModem.States.SenderPacketSent)
                WaitForResponseFromReceiver.Set();
        }
        private void ResetSenderPacketResponseWatchdog()
        {
            if (SenderPacketResponseWatchdog != null)
                SenderPacketResponseWatchdog.Change(SenderPacketRetryTimeoutMillisec, SenderPacketRetryTimeoutMillisec);
        }
        /// <summary>
        /// Fires when no bytes have arrived for SendInactivityTimeoutMillisec, 60 s by default,
        /// since each read in a sender state pushes it back. Abort wakes the sending thread, whose
        /// loops then stop on TerminateSend.
        /// </summary>
        private void ReceiverStillAliveWatchdogRoutine(object notUsed)
        {
            Abort();
            _TerminationReason = TerminationReasonEnum.NoResponseFromReceiver;
        }
        private void ResetReceiverStillAliveWatchdog()
        {
            if (ReceiverStillAliveWatchdog != null)
                ReceiverStillAliveWatchdog.Change(SendInactivityTimeoutMillisec, SendInactivityTimeoutMillisec);
        }

        /// <summary>
        /// Strips every trailing copy of the padding byte, so data that really ends in that value
        /// is stripped too. For example, 41 42 1A 1A gives 41 42, and an input made only of padding
        /// gives an empty array.
        /// </summary>
        public byte[] TrimPaddingBytesFromEnd(byte[] input, byte paddingByteToRemove = 0x1A)
        {
            int trimmedBytes = 0;
            for (int i = input.Length - 1; i >= 0; i--)
            {
                if (input[i] == paddingByteToRemove)
                    trimmedBytes++;
                else
                    break;
            }
            int newSize = input.Length - trimmedBytes;
            byte[] trimmedBytesArray = new byte[newSize];
            Array.Copy(input, trimmedBytesArray, newSize);
            return trimmedBytesArray;
        }

        /// <summary>
        /// Sets check type and packet size: XModemChecksum uses one sum byte and 128-byte packets,
        /// XModemCRC two CRC bytes and 128-byte packets. XModem1K uses two CRC bytes and 1024-byte
        /// STX packets when sending, and accepts either size when receiving.
        /// </summary>
        public enum Variants
        {
            XModemChecksum,
            XModemCRC,
            XModem1K
        }
        /// <summary>
        /// Serial changes only the reply to an end-of-file byte in ReceiverPacketBuilder; the
        /// constructor builds no port for it.
        /// </summary>
        public enum PortType
        {
            Serial,
            Ethernet,
        }
        /// <summary>
        /// Receiver states follow a packet's fields in order, sender states tell how the next
        /// incoming bytes are read, and TbbSendBatchState_1 follows the second EOT.
        /// </summary>
        private enum States
        {
            Inactive,
            ReceiverFileInitiation,
            ReceiverHeaderSearch,
            ReceiverBlockNumSearch,
            ReceiverBlockNumComplementSearch,
            ReceiverDataBytesSearch,
            ReceiverErrorCheckSearch,
            SenderAwaitingFileInitiation,
            SenderPacketSent,
            SenderAlertForPossibleCancellation,
            SenderAwaitingEndOfFileConfirmation,
            TbbSendBatchState_1,
        }

        /// <summary>
        /// UserCancelled comes from CancelFileTransfer, FileInitiationTimeout from the initiation
        /// limit, CancelNotificationReceived from a CAN run, TooManyRetries from the NAK or resend
        /// limits, and NoResponseFromReceiver from the inactivity watchdog. EndOfFile marks a
        /// completed receive or a confirmed send.
        /// </summary>
        public enum TerminationReasonEnum
        {
            TransferStillActiveNotTerminated,	//Initial not terminated value
            UserCancelled,
            EndOfFile,
            FileInitiationTimeout,
            CancelNotificationReceived,
            TooManyRetries,
            NoResponseFromReceiver
        }
        /// <summary>
        /// Returns a new array holding Array1 followed by Array2, for example {01} and {02 03} give
        /// {01 02 03}; neither input is changed.
        /// </summary>
        private byte[] CombineArrays(byte[] Array1, byte[] Array2)
        {
            int size1 = Array1.Length;
            int size2 = Array2.Length;
            byte[] returnVal = new byte[size1 + size2];
            Array1.CopyTo(returnVal, 0);
            Array2.CopyTo(returnVal, size1);
            return returnVal;
        }

        /// <summary>
        /// Only the initial capacity of the receive MemoryStream; the stream grows beyond it if
        /// more data arrives.
        /// </summary>
        private const int RX_BUFFER_SIZE = (64 * 1024) - 1;			// largest number of bytes XMODEM will produce is 65535

        private const int PADDING_BYTE = (byte)0x00;

        private YModemStateMachine _YModemStateMachine;

        /// <summary>
        /// Buffer given to BatchReceive, which the receive thread passes to Receive, where it
        /// becomes AllDataReceivedBuffer.
        /// </summary>
        private MemoryStream _allDataReceivedBuffer;
        /// <summary>
        /// Written by the receive thread when Receive returns and read by BatchReceive.
        /// </summary>
        private TerminationReasonEnum _ReceiveResult;

        public YModemPort.IYModemPort _TargetPort;
        private string _FilePathName;
        private string _YModemReceiveFileLength;
        /// <summary>
        /// Supplies _YModemReceiveDirectory, which is used as the full path of the saved file.
        /// </summary>
        public NspPort _Parent;




        PortType _PortType;
        Variants _Variant;
       
    }
}
