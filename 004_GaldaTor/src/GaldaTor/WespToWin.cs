using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TalbezoLogger;
using YModem;

namespace GaldaTor
{
    /// <summary>
    /// The server: reads the settings, links the target by the site's ConnectionType, serves
    /// TALBEZO clients on the WESP port and carries out the state machine's procs on the target.
    /// </summary>
    public class WespToWin
    {
        #region Class Variables

        /// <summary>
        /// Used only by the test window's YModem send, and looked up in the data path.
        /// </summary>
        const string IML_TEST_FILE_NAME = "SmitX.smi.gz";
        /// <summary>
        /// A YModem receive writes this file into the temp path. KsuProcessProgramDataProc then
        /// copies it to the data path under the same name.
        /// </summary>
        const string RECEIVE_FILE_NAME = "get_data.smi";

        public StateMachine _StateMachine;
        public AutoResetEvent _WespClientEventLock;
        public int _GetGaldaTorPort;
        public string _IpAddress;
        public int _Port;

        private static bool _SoundOn;
        private MainWindow _MainWindow;
        private ClientSettings _ClientSettings = new ClientSettings();
        private EventQueue _EventQueue;
        private WespPort _WespPort;
        private ITargetPort _TargetPort;
        private string _DataFilePath;
        private string _TempFilePath;
        private string _ConnectionType;
        private int _ComPort;
        private int _BaudRate;
        private string _PhoneNumber;
        private string _AccessCode;
        private int _AccessDelay;
        private bool _AutoAttendantAnswer;

        // The last client command; its reply is pending until the machine is back in Idle.
        private WespCommand _WespCommand = new WespCommand("");
        private bool _WespCommandPending = false;

        #endregion

        #region Initialize

        public WespToWin(MainWindow Window)
        {
            _MainWindow = Window;
        }

        public void Initialize()
        {
            string value;
            LogClass.StartLog(LogClass.LogType.GALDATOR);
            _ClientSettings.GetLoggingLevel(out value);
            // Enum.Parse throws when the configured level is not a LogFilter name, and Initialize
            // stops there.
            LogClass.LogLevel = (LogClass.LogFilter)Enum.Parse(typeof(LogClass.LogFilter), value);
            _ClientSettings.GetShowServerWindow(out value);
            _MainWindow.SetAppVisibility(value);
            _ClientSettings.GetEnableSound(out value);
            // Only "true", in any letter case, turns sound on.
            _SoundOn = value.ToUpper() == "TRUE";
            _ClientSettings.GetGaldaTorPortSettings(out _GetGaldaTorPort);
            _ClientSettings.GetDataFilePathFromClient(out _DataFilePath);
            _ClientSettings.GetTempFilePathFromClient(out _TempFilePath);

            // The lock starts unset. IdleProc sets it once the reply to a pending client command
            // is due.
            _WespClientEventLock = new AutoResetEvent(false);
            _EventQueue = new EventQueue(this);
            _EventQueue.Initialize();
            _StateMachine = new StateMachine(this);
            _StateMachine.Initialize();
            _StateMachine.StartMachine();
            // The queue must exist before TargetConnect, since the port is built with it. The WESP
            // port comes after it, so no client command is served before a target port exists.
            TargetConnect();
            _WespPort = new WespPort(this, _EventQueue);
            _WespPort.Initialize();
            LogClass.LogFile(LogClass.LogFilter.LEVEL_1, "***WespToWin*** Listening on port ", _GetGaldaTorPort.ToString(), LogClass.LogType.GALDATOR);
        }

        /// <summary>
        /// Links the target by ConnectionType: Leased (serial), Modem or Network (NSP).
        /// </summary>
        private void TargetConnect()
        {
            // Each call builds a new port. A terminal session's end calls this again.
            string receiveFilePathName = Path.Combine(_TempFilePath, RECEIVE_FILE_NAME);
            _ClientSettings.GetConnectionTypeFromClient(out _ConnectionType);
            Console.WriteLine("***WespToWin*** Connecting target by: {0}", _ConnectionType);
            switch (_ConnectionType)
            {
                case "Leased":
                    _ClientSettings.GetSerialPortSettingsFromClient(out _BaudRate, out _ComPort);
                    _EventQueue.IsSerialPort = TargetType.SERIAL;
                    _TargetPort = new SerialPort(receiveFilePathName, _EventQueue, _ComPort, _BaudRate);
                    break;
                case "Modem":
                    _ClientSettings.GetModemPortSettingsFromClient(out _BaudRate, out _ComPort);
                    _ClientSettings.GetModemSettingsFromClient(out _PhoneNumber, out _AccessCode, out _AccessDelay, out _AutoAttendantAnswer);
                    // One ',' per unit of access delay; the access code only when the auto attendant answers.
                    string dialString = _PhoneNumber + new string(',', _AccessDelay) + (_AutoAttendantAnswer ? _AccessCode : "");
                    _EventQueue.IsSerialPort = TargetType.SERIAL_MODEM;
                    _TargetPort = new ModemPort(receiveFilePathName, _EventQueue, _ComPort, _BaudRate, dialString);
                    break;
                case "Network":
                    _ClientSettings.GetNspPortSettingsFromClient(out _IpAddress, out _Port);
                    _EventQueue.IsSerialPort = TargetType.NETWORK;
                    _TargetPort = new NspPort(this, _EventQueue, receiveFilePathName);
                    break;
                default:
                    // An unknown or empty ConnectionType ends Initialize, or TerminalClose, with
                    // this exception before any port is made.
                    throw new Exception("Unhandled ConnectionType: " + _ConnectionType);
            }
            _TargetPort.Initialize();
        }

        public static void Beep4()
        {
            if (_SoundOn)
            {
                for (int beep = 0; beep < 4; beep++)
                {
                    Console.Beep();
                }
            }
        }

        #endregion

        #region Client Commands

        public void WespClientReceivedProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            // Trim drops surrounding spaces and line ends from the client text before it is read
            // as a command.
            _WespCommand = new WespCommand(_EventQueue.TalbezoPortData.Trim());
            // Stays set until IdleProc releases the client's reply.
            _WespCommandPending = true;
        }

        public void WespCommandReceivedProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            _StateMachine.Fire(StateMachine.Trigger.WespCommandProcess);
        }

        /// <summary>
        /// IML &lt;file&gt;, UPLOAD &lt;file&gt; &lt;release&gt; &lt;slot&gt;, TERMINAL &lt;password of the day&gt;; any other
        /// command goes back to Idle.
        /// </summary>
        public void WespCommandProcessProc()
        {
            LogClass.LogFile(LogClass.LogFilter.LEVEL_1, "***WespToWin*** Command: ", _WespCommand.Name(), LogClass.LogType.GALDATOR);
            // Names compare case-sensitively, so "iml" takes the default and the client is
            // answered from Idle.
            switch (_WespCommand.Name())
            {
                case "IML":
                    _StateMachine.Fire(StateMachine.Trigger.ImlSend);
                    break;
                case "UPLOAD":
                    _StateMachine.Fire(StateMachine.Trigger.KsuUpload);
                    break;
                case "TERMINAL":
                    _StateMachine.Fire(StateMachine.Trigger.TerminalLaunch);
                    break;
                default:
                    _StateMachine.Fire(StateMachine.Trigger.Idle);
                    break;
            }
        }

        /// <summary>
        /// Releases the pending client's reply; returns to Idle that the target drives have none.
        /// </summary>
        public void IdleProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            // Each command is answered once. The flag is cleared before the lock is set, and
            // reaching Idle with nothing pending sets nothing.
            if (_WespCommandPending)
            {
                _WespCommandPending = false;
                _WespClientEventLock.Set();
            }
        }

        public void HandleTransactionError()
        {
            // Cleared first, so the rebuilt machine's Idle releases no reply for the failed
            // command.
            _WespCommandPending = false;
            SetCurrentState();
        }

        #endregion

        #region Target Prompts

        public void StartupProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
        }

        public void BootupBeginProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
        }

        public void BootupCompleteProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            // A line end answers the boot-complete prompt before the target counts as logged in.
            _TargetPort.SendData("\r\n");
            _StateMachine.Fire(StateMachine.Trigger.TargetLoggedIn);
        }

        public void TargetLoggedInProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            _StateMachine.Fire(StateMachine.Trigger.Idle);
        }

        public void ImlSendProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            _TargetPort.SendData("IML");
            _TargetPort.SendData("\r\n");
        }

        public void KsuSendCommandProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            // Argument(0) is the file named by the command, looked up in the data path.
            _TargetPort.YModemSend(Path.Combine(_DataFilePath, _WespCommand.Argument(0)));
        }

        public void KsuReceiveDataProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            _TargetPort.SendData("1\r\n");
            _TargetPort.YModemReceive();
        }

        /// <summary>
        /// The program data received into the temp path is kept in the data path.
        /// </summary>
        public void KsuProcessProgramDataProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            // Overwrites any earlier copy in the data path.
            File.Copy(Path.Combine(_TempFilePath, RECEIVE_FILE_NAME), Path.Combine(_DataFilePath, RECEIVE_FILE_NAME), true);
            _StateMachine.Fire(StateMachine.Trigger.Idle);
        }

        public void KsuUploadProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            _TargetPort.SendData("REM");
            _TargetPort.SendData("\r\n");
        }

        public void KsuRemoteOpProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            _TargetPort.SendData("1\r\n");
        }

        public void KsuRecvSoftPromptProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
        }

        public void KsuProgReleaseNumProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            // Argument(1) is UPLOAD's release, sent as the client typed it.
            _TargetPort.SendData(_WespCommand.Argument(1));
            _TargetPort.SendData("\r\n");
        }

        public void KsuLoadSlotProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            // Argument(2) is UPLOAD's slot, sent as the client typed it.
            _TargetPort.SendData(_WespCommand.Argument(2));
            _TargetPort.SendData("\r\n");
        }

        public void KsuReadyToReceiveProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            // The same file named as UPLOAD's first argument.
            _TargetPort.YModemSend(Path.Combine(_DataFilePath, _WespCommand.Argument(0)));
        }

        public void KsuDecompressProc()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            _StateMachine.Fire(StateMachine.Trigger.Idle);
        }

        #endregion

        #region Terminal

        /// <summary>
        /// Hands the target link to AlvoFen through its config file; TerminalClose fires when it
        /// exits.
        /// </summary>
        public void TerminalLaunch()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            string configFilePathName = Path.Combine(_TempFilePath, "AlvoFen.ini");
            ApplicationSettings config = new ApplicationSettings();
            config.SetFilePathName(configFilePathName);
            // Network writes NSP, Modem writes MOD, and any other type writes SER. These are the
            // names AppArguments.TargetType parses.
            config.WriteValue("AlvoFen", "TYPE", _ConnectionType == "Network" ? "NSP" : (_ConnectionType == "Modem" ? "MOD" : "SER"));
            // Every field is written whatever the type, holding whatever was last read for it;
            // AlvoFen uses those its TYPE needs.
            config.WriteValue("AlvoFen", "IP", _IpAddress);
            config.WriteValue("AlvoFen", "PORT", _Port.ToString());
            config.WriteValue("AlvoFen", "COM", _ComPort.ToString());
            config.WriteValue("AlvoFen", "BAUD", _BaudRate.ToString());
            config.WriteValue("AlvoFen", "PHONE", _PhoneNumber);
            config.WriteValue("AlvoFen", "CODE", _AccessCode);
            config.WriteValue("AlvoFen", "DELAY", _AccessDelay.ToString());
            config.WriteValue("AlvoFen", "AUTOATTENDANT", _AutoAttendantAnswer ? "true" : "false");
            // TERMINAL's first argument is passed on with its type prefix, which PasswordOfTheDay
            // splits off.
            config.WriteValue("AlvoFen", "PWOD", _WespCommand.Argument(0));

            // Off the client's thread: a serial port's ShutDown waits for its reader thread, which
            // may be waiting for the queue lock that the client command holds.
            Task.Run(() =>
            {
                // The link is closed before AlvoFen starts, so the terminal can open the target
                // itself.
                _TargetPort.ShutDown();
                Process terminal = new Process();
                terminal.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlvoFen.exe");
                // Quoted so a temp path with spaces stays one argument, the Args[1] that
                // AppArguments reads.
                terminal.StartInfo.Arguments = "\"" + configFilePathName + "\"";
                terminal.EnableRaisingEvents = true;
                // Exited is raised only because EnableRaisingEvents is set. It fires
                // TerminalClose, which reconnects the target.
                terminal.Exited += (sender, e) => _StateMachine.Fire(StateMachine.Trigger.TerminalClose);
                terminal.Start();
            });
        }

        public void TerminalClose()
        {
            LogProc(MethodBase.GetCurrentMethod().Name);
            // Rebuilds, from the settings, the port that was closed for the terminal.
            TargetConnect();
            _StateMachine.Fire(StateMachine.Trigger.Idle);
        }

        #endregion

        #region Test Window

        public void Test_SendDataToTarget(string TxData)
        {
            _TargetPort.SendData(TxData);
        }

        public void Test_YmodemSend()
        {
            _TargetPort.YModemSend(Path.Combine(_DataFilePath, IML_TEST_FILE_NAME));
        }

        public void Test_YmodemReceive()
        {
            _TargetPort.YModemReceive();
        }

        public void Test_1()
        {
            _TargetPort.Test(1);
        }

        public void Test_2()
        {
            _TargetPort.Test(2);
        }

        public void TestButton()
        {
            _TargetPort.Test(0);
        }

        public int GetCurrentState()
        {
            return (int)_StateMachine.GetCurrentState();
        }

        /// <summary>
        /// Puts a fresh machine in Idle.
        /// </summary>
        public void SetCurrentState()
        {
            _StateMachine.Initialize();
            _StateMachine.StartMachine();
        }

        /// <summary>
        /// Logs the target out and closes the link.
        /// </summary>
        public void ApplicationClosing()
        {
            // ShutDown sends the logout text before the link goes down.
            _TargetPort.ShutDown();
        }

        #endregion

        private void LogProc(string ProcName)
        {
            Console.WriteLine("***WespToWin*** {0}", ProcName);
            LogClass.LogFile(LogClass.LogFilter.LEVEL_1, "***WespToWin*** ", ProcName, LogClass.LogType.GALDATOR);
        }
    }
}
