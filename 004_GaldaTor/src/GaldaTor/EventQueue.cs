/*
 * Turns text from two sources into state machine triggers on the parent. Client data replaces
 * TalbezoPortData and fires two triggers at once inside Put. Target data is appended to
 * TargetPortData, and a background worker is woken through _RxPortEventLock. The worker scans the
 * buffer for known prompts, fires the trigger for the first match in its priority list, cuts the
 * buffer through that prompt, then sets _EventQueHoldEventLock. For serial targets Put blocks on
 * that event, so each chunk is scanned before the next Put enters. Initialize must run first, or a
 * serial Put waits forever.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using TalbezoLogger;

namespace GaldaTor
{
    public class EventQueue : IEventQueue
    {
        private WespToWin _Parent;
        /// <summary>
        /// Accumulates target text across Put calls. It starts null, and the first += yields just
        /// the new data because C# concatenation treats null as empty.
        /// </summary>
        public string TargetPortData { get; set; }
        /// <summary>
        /// Holds only the latest client message, because each client Put overwrites it.
        /// </summary>
        public string TalbezoPortData { get; set; }
        private Thread _thread = null;
        /// <summary>
        /// Tells the worker that TargetPortData has new text. It is auto-reset, so several Sets
        /// before the worker wakes produce a single scan.
        /// </summary>
        private AutoResetEvent _RxPortEventLock = new AutoResetEvent(false);
        /// <summary>
        /// Set by the worker after each scan, including a failed one, and by TargetPortRelease. A
        /// serial Put waits on it.
        /// </summary>
        private AutoResetEvent _EventQueHoldEventLock = new AutoResetEvent(false);
    

        /// <summary>
        /// Static, so Put calls on every EventQueue instance in the process are serialised against
        /// one another, not only calls on this queue.
        /// </summary>
        static private Object _QueueLock = new Object();

        /// <summary>
        /// Guards TargetPortData, which Put appends to while the worker thread trims it. Not
        /// _QueueLock, which a serial producer holds while it waits for the worker.
        /// </summary>
        private Object _TargetDataLock = new Object();

        // App Constructor
        public EventQueue(WespToWin Parent)
        {
            _Parent = Parent;

        }

        // Start the RX Event Thread
        public void Initialize()
        {
            StartThread();
        }

        private void StartThread()
        {
            _thread = new Thread(new ThreadStart(ThreadProc));
            // Background, so this endless worker does not keep the process alive at exit.
            _thread.IsBackground = true;
            _thread.Name = "RX Event Thread";

            LogClass.LogFile(LogClass.LogFilter.LEVEL_1, "***EventQueue*** Starting RX Event Thread Thread", "", LogClass.LogType.CUSTOMER_SITE);
            _thread.Start();

            // Spins, logging on every pass, until the new thread reports alive. The worker need
            // not have reached its WaitOne yet, because the auto-reset event keeps a Set until
            // someone waits.
            while (!_thread.IsAlive)
            {
                LogClass.LogFile(LogClass.LogFilter.LEVEL_1, "Starting RX Event Thread", "", LogClass.LogType.CUSTOMER_SITE);
            }
            Thread.Sleep(1);

        }

        /// <summary>
        /// Read by SerialRxProcess. Only SERIAL and SERIAL_MODEM make Put wait for the worker;
        /// other values let it return right after signalling.
        /// </summary>
        public TargetType IsSerialPort { get; set; }

        public void Put(Source Source, string Data)
        {
            lock (_QueueLock)
            {
                try
                {
                    switch (Source)
                    {
                        case Source.TALBEZO_CLIENT:

                            LogClass.LogFile(LogClass.LogFilter.LEVEL_DEBUG, "EvntQueue::Put from TALBEZO_CLIENT: ", Data, LogClass.LogType.CUSTOMER_SITE);
                            TalbezoPortData = Data;

                            LogClass.LogFile(LogClass.LogFilter.LEVEL_1, "^^^WespPort^^^{0}", TalbezoPortData, LogClass.LogType.CUSTOMER_SITE);

                            // Both triggers fire in this order, with TalbezoPortData already replaced
                            // (not appended) by the new data.
                            _Parent._StateMachine.Fire(StateMachine.Trigger.WespClientReceived);

                            _Parent._StateMachine.Fire(StateMachine.Trigger.WespCommandReceived);

                            break;

                        case Source.TARGET:


                            LogClass.LogFile(LogClass.LogFilter.LEVEL_DEBUG, "EvntQueue::Put from TALBEZO_TARGET: ", Data, LogClass.LogType.CUSTOMER_SITE);

                            lock (_TargetDataLock)
                            {
                                TargetPortData += Data;
                            }

                            // Still inside _QueueLock, so for serial targets no other Put runs
                            // until the worker has scanned this chunk.
                            SerialRxProcess();
                            break;

                        default:
                            LogClass.LogFile(LogClass.LogFilter.LEVEL_DEBUG, "EvntQueue::Put, Case not handled: ", Source.ToString(), LogClass.LogType.CUSTOMER_SITE);
                            System.Diagnostics.Debug.Assert(false, "Source Type not handeled: ", Source.ToString());
                            throw new Exception("Unhandled Case");
                    }

                }
                catch (Exception e)
                {
                    // Every failure, including the unknown-Source case, is logged and beeped, then
                    // rethrown to the caller; leaving the lock block releases _QueueLock.
                    LogException(MethodBase.GetCurrentMethod().Name);
                    String sMessage = "EventQueue";
                    sMessage += e.Message;
                    LogClass.LogFile(LogClass.LogFilter.LEVEL_1, sMessage, "", LogClass.LogType.CUSTOMER_SITE);
                    WespToWin.Beep4();

                    throw;
                }

            }
        }

        private void SerialRxProcess()
        {
            _RxPortEventLock.Set();

            if (IsSerialPort == TargetType.SERIAL || IsSerialPort == TargetType.SERIAL_MODEM)
            {
                // No timeout here. If the hold event is never set, this Put and every caller
                // queued on _QueueLock stay blocked; TargetPortRelease can free it.
                _EventQueHoldEventLock.WaitOne();
            }
 

        }

        public void ThreadProc()
        {
            while (true)
            {
                LogClass.LogFile(LogClass.LogFilter.LEVEL_1, "||  In Target Port loop of EventQueue\n", "", LogClass.LogType.CUSTOMER_SITE);
                try
                {
                    // Blocks until a target Put signals; the wait sits inside the try, so a failed
                    // scan is logged and the loop keeps running.
                    _RxPortEventLock.WaitOne();
                    TargetRxFireStateMachine();
                    // Skipped if the scan throws, in which case the handler below releases a
                    // serial producer.
                    _EventQueHoldEventLock.Set();

                }
                catch (Exception exception)
                {
                    LogException(MethodBase.GetCurrentMethod().Name);
                    Debug.Assert(false, "RX event fire thread exception:", exception.Message);
                    _EventQueHoldEventLock.Set();
                }
            }

        }

        private void TargetRxFireStateMachine()
        {


            LogClass.LogFile(LogClass.LogFilter.LEVEL_1, "EvntQueue::SerialRxFireStateMachine: ", TargetPortData, LogClass.LogType.CUSTOMER_SITE);


            // Checks run in this fixed order and stop at the first hit, so a prompt earlier in the
            // list wins even if another appears earlier in the buffer. Only one prompt is consumed
            // per wake; any other stays buffered until the next wake.
            if (BufferContains("ESI-600 Boot Loader" ))
            {
                _Parent._StateMachine.Fire(StateMachine.Trigger.BootupBegin);

            }
            else if (BufferContains("SRAM memory cleared"))
            {
                _Parent._StateMachine.Fire(StateMachine.Trigger.BootupComplete);
              
            }
            else if (BufferContains("RECEIVE SOFTWARE" ))
            {

                _Parent._StateMachine.Fire(StateMachine.Trigger.KsuRecvSoftPrompt);

            }
            else if (BufferContains("Enter Program Release Number" ))
            {
                _Parent._StateMachine.Fire(StateMachine.Trigger.KsuProgReleaseNum);

            }
            else if (BufferContains("Enter your choice from the menu:" ))
            {
                _Parent._StateMachine.Fire(StateMachine.Trigger.KsuReceiveData);

            }
            else if (BufferContains("IML OK: Ready for Download"))
            {
                _Parent._StateMachine.Fire(StateMachine.Trigger.KsuSendCommand);
            }
            else if (BufferContains("File(s) received ok, transfer complete" ))
            {
                _Parent._StateMachine.Fire(StateMachine.Trigger.TransferComplete);

            }
            else if (BufferContains("REMOTE OPERATIONS" ))
            {
                _Parent._StateMachine.Fire(StateMachine.Trigger.KsuRemoteOp);

            }
            else if (BufferContains("to be loaded into slot"))
            {
                _Parent._StateMachine.Fire(StateMachine.Trigger.KsuLoadSlot);

            }
            else if (BufferContains("System is ready to receive Program in Slot" ))
            {
                _Parent._StateMachine.Fire(StateMachine.Trigger.KsuReadyToReceive);
 
            }
            else if (BufferContains("Start of Decompress/Move time:" ))
            {
                _Parent._StateMachine.Fire(StateMachine.Trigger.KsuDecompress);

            }

        }

        /// <summary>
        /// Reports whether SearchString occurs and, on a hit, drops all text up to and including
        /// its first occurrence, so the same prompt cannot fire twice.
        /// </summary>
        private bool BufferContains(string SearchString)
        {
            lock (_TargetDataLock)
            {
                if (TargetPortData.Contains(SearchString))
                {
                    int index = TargetPortData.IndexOf(SearchString);
                    // Cut length is the match's end offset. Example: in "abcRECEIVE SOFTWARExyz"
                    // index is 3, length is 3 + 16 = 19, and "xyz" remains.
                    int length = index + SearchString.Length;

                    TargetPortData = TargetPortData.Remove(0, length);
                    return true;

                }
                else
                    return false;
            }
        }


        /// <summary>
        /// Releases a Put blocked in SerialRxProcess without any scan. If nothing is waiting, the
        /// event stays set and the next serial wait returns at once.
        /// </summary>
        public void TargetPortRelease()
        {
            _EventQueHoldEventLock.Set();
        }

        /// <summary>
        /// Logs any caught exception.
        /// </summary>
        void LogException( String MethodName )
        {
            String ErrorString;
            // Writes to the GALDATOR log, unlike the CUSTOMER_SITE entries elsewhere in this
            // class.
            ErrorString = String.Format( "!!! Error - {0} Exception: ", MethodBase.GetCurrentMethod().DeclaringType.Name );
            LogClass.LogFile( LogClass.LogFilter.LEVEL_1, ErrorString, MethodName, LogClass.LogType.GALDATOR );
        }
    }
}
