/*
 * Drives a serial link to a target through the QUATENOR.Commdrv.CdrvLibNet driver and feeds what
 * the target sends into the shared event queue. Initialize creates the driver and opens and
 * configures the COM port. On success it starts a background thread that keeps reading strings and
 * puts each non-empty one on the queue as Source.TARGET. Sends, YModem transfers and reads all go
 * through the same _Port, so Initialize must run first. ShutDown sends a logout sequence, sets
 * _KillThread and then blocks on _TargetPortDataAvailableEvent, which the thread sets after
 * closing the port, or which Initialize sets when the port never opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using TalbezoLogger;

namespace GaldaTor
{
    public class SerialPort : ITargetPort
    {
        /// <summary>
        /// Passed to the driver's SetTimeout once the port has opened and been configured.
        /// </summary>
        const int RXTIMEOUT = 200;

        /// <summary>
        /// Receive and send buffer sizes handed to OpenComPort.
        /// </summary>
        const int INBUFLEN = 1024;
        const int OUTBUFLEN = 1024;

        int _BaudRate = 0;
        int _ComPort = 0;

        /// <summary>
        /// Holds the last driver status. OpenPort sets it from OpenComPort or, when that succeeds,
        /// from SetPortCharacteristics. Initialize tests it to decide whether to start the reader
        /// thread, and ClosePort overwrites it.
        /// </summary>
        protected QUATENOR.Commdrv.CdrvLibNet.CommStatus _Status;

        // Manage the Queue of events that is comprised of user and device input
        IEventQueue _EventQueue;

        /// <summary>
        /// Signalled once the port is finished with: by the reader thread as it exits, or by
        /// Initialize when the port failed. Being auto-reset, one Set releases the single WaitOne
        /// in ShutDown.
        /// </summary>
        AutoResetEvent _TargetPortDataAvailableEvent = new AutoResetEvent(false);
        string _YModemReceiveDirectory = "";

        public QUATENOR.Commdrv.CdrvLibNet _Port = null;
        Thread _thread = null;
        /// <summary>
        /// ShutDown sets this on the caller's thread and ThreadProc polls it; volatile makes the
        /// reader thread see the change without a lock.
        /// </summary>
        public volatile Boolean _KillThread = false;


        public SerialPort(string YModemReceiveDirectory, IEventQueue EventQueue, int ComPort, int BaudRate)
        {
            _YModemReceiveDirectory = YModemReceiveDirectory;
            _EventQueue = EventQueue;
            _ComPort = ComPort;
            _BaudRate = BaudRate;
            _KillThread = false;
        }

        ~SerialPort()
        {
        }

        //
        // Initialize SerialPort communication
        //
        public void Initialize()
        {
            // _Port stays null until here, so every member that uses it needs Initialize to have
            // run first. ReceiveData is the only one that tests for null.
            _Port = new QUATENOR.Commdrv.CdrvLibNet();

            // Trace
            Console.WriteLine("***WespToWin*** Opening Port: {0}", _ComPort);

            //
            // KOM initializing
            //
            OpenPort();

            // A failure in either OpenComPort or SetPortCharacteristics leaves _Status other than
            // NoError, so both cases land in the else branch.
            if(_Status == QUATENOR.Commdrv.CdrvLibNet.CommStatus.NoError)
            {
                Console.WriteLine("***WespToWin*** Success - COM Port Connected");
            }
            else
            {
                MessageBoxResult result = MessageBox.Show("Failure - COM Port NOT Connected");

                // No reader thread on a port that did not open or connect: the port is let go, and
                // ShutDown has no thread to wait for.
                _Port.CloseComPort();
                _TargetPortDataAvailableEvent.Set();
                return;
            }

            // Only return characters after a timeout
            _Port.SetTimeout(RXTIMEOUT);

            Console.WriteLine( "***WespToWin*** Starting Worker Thread" );
            StartThread();
        }

        void StartThread()
        {
          _thread = new Thread(new ThreadStart(ThreadProc));
          // As a background thread it does not keep the process alive on exit.
          _thread.IsBackground = true;
          _thread.Name = "Serial Port Thread";

          // Trace
          Console.WriteLine( "***WespToWin*** Starting Worker Thread" );
          _thread.Start();

          // Busy-waits, printing on each pass, until the new thread reports itself alive. It then
          // sleeps 1 ms before Initialize returns.
          while (!_thread.IsAlive)
          {
            Console.WriteLine("Starting Serial Port thread");
          }

          Thread.Sleep(1);
        }

        private static void TestYModemSend(QUATENOR.Commdrv.CdrvLibNet Port, ref QUATENOR.Commdrv.CdrvLibNet.CommStatus Status)
        {
            //
            // Here are examples of how to use the library
            //
            // 
            // The 1st function to call will be SetFileSpec which specifies the file(s) you want to send
            Status = Port.SetFileSpec("C:\\tmp\\*.*");

            if (Status != QUATENOR.Commdrv.CdrvLibNet.CommStatus.NoError)
            {
                Console.WriteLine("SetFileSpec Error == {0}", Status);
                Port.ClearFileSpec();
                Port.CloseComPort();
            }
            else
            {
                // 2nd set File spec
                Status = Port.SetFileSpec("C:\\tmp\\*.*");

                if (Status != QUATENOR.Commdrv.CdrvLibNet.CommStatus.NoError)
                {
                    Console.WriteLine("SetFileSpec Error == {0}", Status);
                    Port.ClearFileSpec();
                    Port.CloseComPort();
                }
                else
                {
                    // Send files. YModem supports up to 1000 filenames
                    Status = Port.SendFiles(QUATENOR.Commdrv.CdrvLibNet.FileXferProt.Ymodem, "*.*", true);
                    if (Status != QUATENOR.Commdrv.CdrvLibNet.CommStatus.NoError)
                    {
                        Console.WriteLine("SendFiles Error == {0}", Status);
                    }

                    // Clear the file spec
                    Status = Port.ClearFileSpec();

                    if (Status != QUATENOR.Commdrv.CdrvLibNet.CommStatus.NoError)
                    {
                        {
                            Console.WriteLine("ClearFileSpec Error == {0}", Status);
                        }
                    }

                    //
                    // Close port
                    //
                    Status = Port.CloseComPort();

                    if (Status != QUATENOR.Commdrv.CdrvLibNet.CommStatus.NoError)
                    {
                        Console.WriteLine("CloseComPort Error #{0}", Status);
                        Console.ReadLine();
                    }
                }
            }
        }

        private static QUATENOR.Commdrv.CdrvLibNet.CommStatus TestToggleDTR(QUATENOR.Commdrv.CdrvLibNet Port, QUATENOR.Commdrv.CdrvLibNet.CommStatus Status)
        {
            Thread.Sleep(1000);

            //
            // DTR control
            //
            Status = Port.DtrOff();

            // Wait 1 second then turn high
            Thread.Sleep(1000);
            Status = Port.DtrOn();

            return Status;
}

        //
        // Send data via SerialPort
        //
        private static void SendData(QUATENOR.Commdrv.CdrvLibNet Port, string TxData)
        {
            // The code reads PutString's result this way: 0 means a full write, and a positive
            // value is a partial write count. A negative value is an error whose negation is cast
            // to CommStatus, so -3 is reported as CommStatus 3.
            int Status = 0;

            // Trace
            System.Console.WriteLine("***WespToWin*** Writing Data to SerialPort Module: {0}", TxData);

            //
            // Write Data to Port
            //
            if((Status = Port.PutString(TxData)) != 0 ) // Should be 0
            {
                if(Status < 0)
                {
                    Console.WriteLine("***WespToWin*** PutString Error #{0}", 
                        (QUATENOR.Commdrv.CdrvLibNet.CommStatus)(-Status));

                    string ErrMsg = string.Format("PutString Error #{0}", (QUATENOR.Commdrv.CdrvLibNet.CommStatus)(-Status));
                    MessageBox.Show(ErrMsg);
                }
                else
                {
                    Console.WriteLine("PutString Partial write count == {0}", Status);
                }
            }
        }
        /// <summary>
        /// Virtual, so a subclass can replace how the port is opened. If OpenComPort fails, the
        /// status is printed and the method waits for a line on standard input. If the open
        /// succeeds, the port is set to the constructor's baud rate with 8 data bits, no parity,
        /// one stop bit and software flow control.
        /// </summary>
        public virtual void OpenPort()
        {
            //
            // Open port
            //
            _Status = _Port.OpenComPort(_ComPort, INBUFLEN,OUTBUFLEN);

            if (_Status != QUATENOR.Commdrv.CdrvLibNet.CommStatus.NoError)
            {
                Console.WriteLine("OpenComPort Error #{0}", _Status);
                Console.ReadLine();
            }
            else
            {
                //
                // Set port
                //
                _Status = _Port.SetPortCharacteristics(_BaudRate, QUATENOR.Commdrv.CdrvLibNet.Parity.None,
                    QUATENOR.Commdrv.CdrvLibNet.Length.Eight,
                    QUATENOR.Commdrv.CdrvLibNet.Stopbit.One,
                    QUATENOR.Commdrv.CdrvLibNet.FlowControl.Software);

                if (_Status != QUATENOR.Commdrv.CdrvLibNet.CommStatus.NoError)
                {
                    string Msg = String.Format("SetPortCharacteristics Error #{0}\n", _Status);
                    MessageBox.Show(Msg);
                }
            }
        }
        /// <summary>
        /// The reader thread calls this once _KillThread is seen. A failed close asserts and then
        /// shows the status in a message box.
        /// </summary>
        public virtual void ClosePort()
        {
            if ((_Status = _Port.CloseComPort()) != QUATENOR.Commdrv.CdrvLibNet.CommStatus.NoError)
            {
                Debug.Assert(false, "Serial port did not close");
                string msg = String.Format("CloseComPort Error #{0}\n", _Status);
                MessageBox.Show(msg);
            }
        }
        public void SendData(string TxData)
        {
            SendData(_Port, TxData);
        }
        /// <summary>
        /// Returns whatever the driver's GetString yields, or null when _Port was never created or
        /// the call threw. An exception is logged under this method's name and its message printed.
        /// </summary>
        public string ReceiveData()
        {
            try
            {
                if (_Port != null)
                {
                    return _Port.GetString();
                }
            }
            catch (Exception ex)
            {
                LogException( System.Reflection.MethodBase.GetCurrentMethod().Name );
                Console.WriteLine(ex.Message);
            }
            return null;
        }
        /// <summary>
        /// FilePathName goes to the driver as the file specification for a YModem send. An error
        /// status is shown in a message box, neither thrown nor returned.
        /// </summary>
        public void YModemSend( string FilePathName)
        {
            QUATENOR.Commdrv.CdrvLibNet.CommStatus Status;

            if ((Status = _Port.SendFiles(QUATENOR.Commdrv.CdrvLibNet.FileXferProt.Ymodem, FilePathName, true)) != QUATENOR.Commdrv.CdrvLibNet.CommStatus.NoError)
            {
                string msg = "Send File Transfer Error =>" + Status.ToString();
                MessageBox.Show(msg);
            }
        }

        /// <summary>
        /// Received files go to the directory given to the constructor; errors are reported the
        /// same way as in YModemSend.
        /// </summary>
        public void YModemReceive()
        {
            QUATENOR.Commdrv.CdrvLibNet.CommStatus Status;

            if ((Status = _Port.ReceiveFiles(QUATENOR.Commdrv.CdrvLibNet.FileXferProt.Ymodem, _YModemReceiveDirectory, true)) != QUATENOR.Commdrv.CdrvLibNet.CommStatus.NoError)
            {
                string msg = "Receive File Transfer Error =>" + Status.ToString();
                MessageBox.Show(msg);
            }
        }

        //
        // Thread that receives data from the host
        //
        public void ThreadProc()
        {
            // Loops until _KillThread is set: it checks the flag, reads once, queues any non-empty
            // text and repeats with no sleep of its own. A shutdown request is therefore noticed
            // only after the current read returns.
            try
            {
                while (true)
                {
                    //
                    // Kill thread
                    //
                    if (_KillThread)
                    {
                        System.Console.WriteLine("%%% In m_KillThread test !!!!!!!!!!");
                        // The port is closed on this thread before the event is set, so ShutDown
                        // returns only after the close has been attempted.
                        ClosePort();

                        _TargetPortDataAvailableEvent.Set();
                        return;
                    }

                    //
                    // Get data from serial port
                    //
                    string RxData = ReceiveData();

                    //
                    // Put data onto queue
                    //
                    if (!String.IsNullOrEmpty(RxData))
                    {
                        Console.WriteLine("***WespToWin*** <<<<<<<<<<<<<<<<<<<<<<<< Reading Data from SerialPort Module: {0}", RxData);
                        // Each chunk goes on the queue as one item tagged Source.TARGET, in the
                        // order it was read.
                        _EventQueue.Put(Source.TARGET, RxData);
                    }
                }
            }
            catch (Exception e)
            {
                LogException( System.Reflection.MethodBase.GetCurrentMethod().Name );
                // Any exception ends the loop for good: it is logged and asserted, and the thread
                // is not restarted.
                Debug.Assert(false, "Serial Port thread exception:", e.Message);

                // The thread ends here too, so ShutDown must not wait for it.
                _TargetPortDataAvailableEvent.Set();
            }
        }

        /// <summary>
        /// Order matters. The logout lines are sent while the port is still open, then the flag is
        /// raised and the queue's TargetPortRelease is called. Only then does the caller block
        /// until the thread has closed the port, and that wait has no timeout.
        /// </summary>
        public void ShutDown()
        {
            LogoutKsuConnection();

            // allow the port thread to exit
            _KillThread = true;
            _EventQueue.TargetPortRelease();

            // wait for port to close
            _TargetPortDataAvailableEvent.WaitOne();
        }

        public void Pause()
        {
            Debug.Assert( false, "Pause function not supported" );
        }

        public void Continue()
        {
            Debug.Assert( false, "Continue function not supported" );
        }

        //
        // Terminate the KSU connection
        //
        private void LogoutKsuConnection()
        {
            // Sends a line end, REM and another line end, then pauses 500 ms. It then sends 9 and
            // a line end and pauses another 500 ms, so a logout takes at least one second.
            this.SendData("\r\n");
            this.SendData("REM");
            this.SendData("\r\n");
            Thread.Sleep(500);

            this.SendData("9");
            this.SendData("\r\n");
            Thread.Sleep(500);
        }

        public void Test( int TestValue )
        {
            return;
        }

        /// <summary>
        /// The first message part names the declaring type, SerialPort, not the failing method; the
        /// method arrives as MethodName. Entries go to the GALDATOR log at LEVEL_1.
        /// </summary>
        private void LogException( string MethodName )
        {
            string Message = String.Format( "!!! Error - {0} Exception: ", System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
            LogClass.LogFile( LogClass.LogFilter.LEVEL_1, Message, MethodName, LogClass.LogType.GALDATOR );
        }
    }
}
