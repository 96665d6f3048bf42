/*
 * A WPF terminal window that connects to a target over NSP network, serial or modem, depending on
 * the type read from AppArguments. After connecting, it logs in with the password of the day and
 * sends each typed line to the target. Text arriving through the public WriteTerminalDisplay goes
 * through a Redactor primed with that password, then is appended to one shared paragraph in the
 * display document. OnInitialized sets things up in a fixed order: display document, event queue,
 * arguments, password, connection, autocomplete list, and finally login. Local commands (cls, max,
 * min, login) are handled here and never reach the target.
 */
using GaldaTor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace AlvoFen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the connection type, address, COM, baud, modem and password settings; every
        /// connect routine reads from it, so it must be initialized first.
        /// </summary>
        private AppArguments _AppArguments;
        /// <summary>
        /// Stays null when TargetConnect meets an unknown type; every sender checks for null before
        /// using it.
        /// </summary>
        private GaldaTor.ITargetPort _TargetPort;

        /// <summary>
        /// Built with this window as its argument and initialized before any port is created,
        /// because each port constructor is handed this queue.
        /// </summary>
        private GaldaTor.EventQueue _EventQueue;

        /// <summary>
        /// Passed to the NSP port constructor as is; nothing in this class assigns it another
        /// value.
        /// </summary>
        private String _TempFilePathName = "";

        /// <summary>
        /// Set only by TargetConnectNsp; the address is also appended to the window title.
        /// </summary>
        private String _IpAddress = "";
        private int _Port = 0;

        /// <summary>
        /// The single document shown by TerminalDisplay; it is assigned to the control on every
        /// SetIndicator call, not at setup.
        /// </summary>
        private System.Windows.Documents.FlowDocument _mcFlowDoc;
        /// <summary>
        /// The one paragraph that receives all incoming and local text as Runs; clearing the
        /// display empties its inlines and keeps the paragraph itself.
        /// </summary>
        private System.Windows.Documents.Paragraph _para;

        /// <summary>
        /// One brush shared by all four buttons; GotFocus saves the current background here and
        /// LostFocus restores it.
        /// </summary>
        private System.Windows.Media.Brush _HoldOriginalColor;

        /// <summary>
        /// Password last sent by TargetLogin; it stays null until the first login, and
        /// DisplayFilter hands it to the Redactor for every incoming chunk.
        /// </summary>
        private String _ValueHold;

        private PasswordOfTheDay _Pswd;

        private WindowStatus _WindowStatus;


        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Matches SetIndicator's signature so SetIndicator can queue itself on the dispatcher.
        /// </summary>
        private delegate void SetIndicatorCallback(string text);

        /// <summary>
        /// SetupDisplayControl runs first because SetIndicator appends to _para. _AppArguments must
        /// be initialized before the password and connect steps read it.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            SetupDisplayControl();

            _EventQueue = new GaldaTor.EventQueue(this);
            _EventQueue.Initialize();

            _AppArguments = new AppArguments();
            _AppArguments.Initialize();

            MaxMinButton.GotFocus += MaxMinButton_GotFocus;
            MaxMinButton.LostFocus += MaxMinButton_LostFocus;
            ClearButton.GotFocus += MaxMinButton_GotFocus;
            ClearButton.LostFocus += MaxMinButton_LostFocus;
            UploadButton.GotFocus += MaxMinButton_GotFocus;
            UploadButton.LostFocus += MaxMinButton_LostFocus;
            DownloadButton.GotFocus += MaxMinButton_GotFocus;
            DownloadButton.LostFocus += MaxMinButton_LostFocus;

            // The preview event sees Return before the input control does; SendTextToTarget runs
            // and the key is marked handled.
            InputTextCtrl.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(InputTextCtrl_PreviewKeyDown);

            // Engineering Password
            List<String> EngineeringCommandList = new List<String>(new String[] {  "? ",       "ACD ",        "ALARM ",    "ASC ",     "ASCCHANNEL ", "BOOT ",  "BRANCHES ",  "CALLERID ",  "CALLLOG ",
                                                                     "CALLRECORD ", "CARD ",      "CHANNELS ", "CLEARDEBUG ", "CODEC ",   "CONFERENCE ", "COUNTERS ", "DEBUG ",     "DEPT ",  "DOMEMORY ",
                                                                     "DSP ",        "ECHO ",      "ECP ",      "ERRORLOG ",   "ELTRUNKS ", "EXTENSION ",  "FLASH ",    "FLEX ",  "FORCE ",   "GENERATOR ",
                                                                     "GETDEBUG ",   "HDD ",       "HELP ",     "ICC ",        "IML ",      "IVC ",        "LED ",       "LICENSES ",  "LOUDEST ",
                                                                     "MAC ",        "MAILBOX ",   "MIRROR ",   "MESSAGES ",   "MEMMGMT ",  "MOBILE ",     "MODEM ",     "MSGINFO ",   "NAMES ",
                                                                     "NDDS ",       "NUMPLAN ",   "NSP ",      "NSPMUX ",     "PERFORM ",  "PING ",       "PORT ",      "PROGRAM ",   "PURGE ",
                                                                     "PWRMGMT ",    "RDDS ",      "RECOVER ",  "REMOTE ",     "REPORTS ",  "SDATE ",      "SECTOR ",    "SERIAL ",    "SIP ",
                                                                     "SITES ",      "SMART ",     "SPEEDDIAL ","STATES ",     "STIME ",    "SWAPLOG ",    "SYSPROMPT ", "SYSTEM ",    "T1TIMERS ",
                                                                     "T2 ",         "TAGID ",     "TAMI ",     "TASKS ",      "TESTDEBUG ","TIMERS ",     "TIMESLOTS ", "MOBILEMSG ", "USERMSG ",
                                                                     "VALUES ",     "VERSION ",   "VIDEO ",    "VISUALVM ",   "VSP ",      "XPOINT "              });

            // MasterTech Password
            List<String> MasterTechCommandList = new List<String>(new String[] { "? ",      "BRANCHES ", "CALLERID ", "CALLLOG ", "CARD ",   "CLEARDEBUG ", "COUNTERS ", "DEBUG ", "DEPT ",   "ECHO ",
                                                                    "ELTRUNKS ","EXTENSION ","GETDEBUG ", "HELP ",     "IML ",  "MAILBOX ",    "MODEM ",    "NSP ",   "PING ",   "PORT ",
                                                                    "PROGRAM ", "RECOVER ",  "REMOTE ",   "REPORTS ",  "SMART ","SYSTEM ",     "TAGID ",    "USERMSG ","VALUES ", "VERSION "  });

            
            // The PWOD argument decides the password type, and that type picks both the title
            // suffix and the autocomplete list.
            _Pswd = new PasswordOfTheDay();
            _Pswd.Initialize(_AppArguments.PWOD);
            SetTitlePasswordTypeText(_Pswd);

            // An exception from connecting or logging in shows its message, then closes the status
            // window and this window. The finally block still calls base.OnInitialized.
            try
            {
                _WindowStatus = new WindowStatus();
                // A status window is shown while the connection and login run.
                _WindowStatus.Show();
                // Returns false for an unknown target type. _TargetPort then stays null and the
                // later login sends nothing.
                bool bConnectedAttempted = TargetConnect();

                SetAutoFill(EngineeringCommandList, MasterTechCommandList, _Pswd);
                TargetLogin(_Pswd);

                _WindowStatus.Close(false);
            }
            catch (Exception e2)
            {
                MessageBox.Show(e2.Message, "Error");
                _WindowStatus.Close();
                this.Close();
            }
            finally
            {
                base.OnInitialized(e);
            }
            
        }


        /// <summary>
        /// Sends CR LF to wake the target, and one more CR LF for NSP. It then sends the password
        /// followed by two CRs. The "login" local command calls this again after an idle logoff.
        /// </summary>
        private void TargetLogin(PasswordOfTheDay Pswd)
        {
            if( _TargetPort != null )
            {
                _TargetPort.SendData("\r\n");
                
                // Auto Tech Port needs <CR><LF>
                if( _AppArguments.TYPE == AppArguments.TargetType.NSP )
                {
                    _TargetPort.SendData("\r\n");
                }

                // MasterTech and Engineering
                string temp = Pswd.Password;
                // Stored before sending, so the target's replies are filtered with this value by
                // DisplayFilter.
                _ValueHold = temp;
                temp += "\r\r";
                _TargetPort.SendData(temp);
            }
        }



        /// <summary>
        /// MASTER_TECH and ENGINEERING each get their own command list. NONE leaves ItemsSource
        /// unset, so no suggestions appear. Each entry ends in a space, so a chosen command is
        /// followed by a space ready for arguments.
        /// </summary>
        private void SetAutoFill(List<String> EngineeringCommandList, List<String> MasterTechCommandList, PasswordOfTheDay Pswd)
        {
            switch(Pswd.Type)
            {
                case PasswordOfTheDay.PasswordType.MASTER_TECH:
                    InputTextCtrl.ItemsSource = MasterTechCommandList;
                    break;

                case PasswordOfTheDay.PasswordType.ENGINEERING:
                    InputTextCtrl.ItemsSource = EngineeringCommandList;
                    break;

                 case PasswordOfTheDay.PasswordType.NONE:
                 default:
                    break;
            }
        }


        /// <summary>
        /// Appends a bracketed password level to the title; the connection part is appended later
        /// by TargetConnect.
        /// </summary>
        private void SetTitlePasswordTypeText(PasswordOfTheDay Pswd)
        {
            switch (Pswd.Type)
            {
                case PasswordOfTheDay.PasswordType.ENGINEERING:
                    this.Title += " - [Engineering]";
                    break;

                case PasswordOfTheDay.PasswordType.MASTER_TECH:
                    this.Title += " - [MasterTech]";
                    break;

                case PasswordOfTheDay.PasswordType.NONE:
                    this.Title += " - [Standard ]";
                    break;

                default:
                    break;
            }
        }




        /// <summary>
        /// Return sends the input line; Escape closes the whole window.
        /// </summary>
        private void InputTextCtrl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if ( e.Key == System.Windows.Input.Key.Return)
            {
                SendTextToTarget();
                e.Handled = true;
            }
            else if ( e.Key == System.Windows.Input.Key.Escape)
            {
                this.Close();
            }
        }


        private void MaxMinButton_LostFocus(object sender, RoutedEventArgs e)
        {
            ((Button)sender).Background = _HoldOriginalColor;
        }


        /// <summary>
        /// Saves the button's brush before painting it cyan, so LostFocus can restore it.
        /// </summary>
        private void MaxMinButton_GotFocus(object sender, RoutedEventArgs e)
        {            
            _HoldOriginalColor = ((Button)sender).Background;
            ((Button)sender).Background = System.Windows.Media.Brushes.Cyan;
        }



        /// <summary>
        /// Focus is moved before the key is handled. Return sends the current input and Escape
        /// closes the window.
        /// </summary>
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            SetFocusToInput();

            if (e.Key == System.Windows.Input.Key.Return)
            {
                SendTextToTarget();
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                this.Close();
            }

            base.OnKeyDown(e);
        }


        /// <summary>
        /// Each known type builds and initializes a port, then appends the connection details to
        /// the title. Any other type returns false and creates no port.
        /// </summary>
        private bool TargetConnect()
        {
            bool bAttempted = true;

            // Load Arguments from config file
            switch (_AppArguments.TYPE)
            {
                case AppArguments.TargetType.NSP:
                    TargetConnectNsp();
                    this.Title += " - (NSP) " + _IpAddress;
                    break;

                case AppArguments.TargetType.SER:
                    TargetConnectSerial();
                    this.Title += " - (SERIAL) COM " + _AppArguments.COM;
                    break;

                case AppArguments.TargetType.MOD:
                    TargetConnectModem();
                    this.Title += " - (MODEM)";
                    break;

                default:
                    bAttempted = false;
                    break;
            }

            return bAttempted;
        }


        private void TargetConnectNsp()
        {
            _IpAddress = _AppArguments.IP;
            _Port = _AppArguments.PORT;

            // An NSP port takes the address, port number, event queue and temp file path.
            _TargetPort = new YModem.NspPort(_IpAddress, _Port, _EventQueue, _TempFilePathName);
            _TargetPort.Initialize();
        }


        private void TargetConnectSerial()
        {
            // Load Arguments from config file
            string dummy = "";
            int COM = _AppArguments.COM;
            int BAUD = _AppArguments.BAUD;
            
            // The first constructor argument is an empty string here; COM and baud come from the
            // arguments.
            _TargetPort = new GaldaTor.SerialPort(dummy, _EventQueue, COM, BAUD);
            _TargetPort.Initialize();
        }


        private void TargetConnectModem()
        {
            // Load Arguments from config file
            string dummy = "";
            int COM = _AppArguments.COM;
            int BAUD = _AppArguments.BAUD;


            string phone_number = _AppArguments.PHONE;
            int access_code = _AppArguments.CODE;
            int access_delay = _AppArguments.DELAY;

            bool auto_attendant = _AppArguments.AUTOATTENDANT;

            string access_code_text = access_code.ToString();
            // Example: phone "5551234", delay 3, auto attendant true, code 12 gives the dial
            // string "5551234,,,12".
            string dial_string = GetDialString(phone_number, access_delay, auto_attendant, ref access_code_text);

            // The COM and baud read here are the same values as the locals above, and the dial
            // string is handed to the modem port.
            _TargetPort = new GaldaTor.ModemPort(dummy, _EventQueue, _AppArguments.COM, _AppArguments.BAUD, dial_string);
            _TargetPort.Initialize();
        }


        /// <summary>
        /// Appends one comma per unit of AccessDelay after the number; a zero or negative delay
        /// adds none. The access code is appended only when AutoAttendantAnswer is true. Otherwise
        /// AccessCode is set to empty through the ref parameter, which also clears the caller's
        /// copy.
        /// </summary>
        private static string GetDialString(string PhoneNumber, int AccessDelay, bool AutoAttendantAnswer, ref string AccessCode)
        {
            string dial_string;

            string modem_wait = "";

            for (int accessdelay_index = 0; accessdelay_index < AccessDelay; accessdelay_index++)
                modem_wait += ",";

            if (AutoAttendantAnswer == false)
            {
                AccessCode = "";
            }

            dial_string = String.Format("{0}{1}{2}", PhoneNumber, modem_wait, AccessCode);

            return (dial_string);
        }


        /// <summary>
        /// Builds the monospaced display document with a single paragraph. The paragraph starts
        /// with a "\r" run, and BlockLineHeight forces every line to a fixed 10-unit height.
        /// </summary>
        private void SetupDisplayControl()
        {
            _mcFlowDoc = new System.Windows.Documents.FlowDocument();
            _mcFlowDoc.FontFamily = new System.Windows.Media.FontFamily("Lucida Console");
            _mcFlowDoc.FontSize = 12;
            _mcFlowDoc.FontStretch = System.Windows.FontStretches.UltraExpanded;
            _mcFlowDoc.FontStyle = System.Windows.FontStyles.Italic;
            _mcFlowDoc.FontWeight = System.Windows.FontWeights.UltraBold;

            _para = new System.Windows.Documents.Paragraph();
            _para.LineHeight = 10;
            _para.LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight;
            _para.Inlines.Add(new System.Windows.Documents.Run("\r"));

            _mcFlowDoc.Blocks.Add(_para);
        }


        /// <summary>
        /// Download Button handler
        /// </summary>
        private void Button_Upload_Click(object sender, RoutedEventArgs e)
        {
            // SendTextToTarget already clears the input after sending; this second clear also
            // empties it when a local command returned early.
            SendTextToTarget();
            ClearInputDocument();
        }


        /// <summary>
        /// Local commands are handled first and end the method. Otherwise a CR is appended when the
        /// text has none, so "VERSION" is sent as "VERSION\r". With no port the text is dropped,
        /// but the input is still cleared.
        /// </summary>
        private void SendTextToTarget()
        {
            String text = InputTextCtrl.Text;

            bool Preprocessed = InputPrePreprocess(ref text);
            if (Preprocessed == true)
            {
                return;
            }

            // Test if lineterm present.
            if (text.Contains("\r") == false)
            {
                text += "\r";
            }

            if( _TargetPort != null )
            {
                _TargetPort.SendData(text);
            }

            ClearInputDocument();
        }
        


        /// <summary>
        /// Method used to pump the data into the terminal display.
        /// </summary>
        public void WriteTerminalDisplay(String text)
        {
            // Both branches below do the same thing: the filtered text goes to SetIndicator
            // whatever the target type.
            text = DisplayFilter(text);

            if (_AppArguments.TYPE == AppArguments.TargetType.NSP)
            {
                SetIndicator(text);
                return;
            }
            else
            {
                SetIndicator(text);
            }
        }


        /// <summary>
        /// A single Redactor reused for every incoming chunk.
        /// </summary>
        private Redactor _Redactor = new Redactor();


        private string DisplayFilter(String text)
        {
            // Reinitialized on each call, so a password sent by a later login is used from the
            // next chunk on.
            _Redactor.Initialize(_ValueHold);
            String filtered = _Redactor.ProcessText(text);

            return(filtered);
        }


        /// <summary>
        /// Update the GUI controls from target data received event.
        /// </summary>
        private void SetIndicator(string text)
        {
            // This function is being called from a different context.
            if (TerminalDisplay.Dispatcher.CheckAccess() == false)
            {
                // Called off the UI thread, it queues itself on the window's dispatcher with
                // BeginInvoke and returns without waiting. The append then happens on the UI
                // thread.
                SetIndicatorCallback method = new SetIndicatorCallback(SetIndicator);

                this.Dispatcher.BeginInvoke(method, text);
            }
            else
            {
                // Each chunk becomes a new Run at the end of the paragraph; the view then scrolls
                // to the newest text.
                _para.Inlines.Add(new System.Windows.Documents.Run(text));

                TerminalDisplay.Document = _mcFlowDoc;
                TerminalDisplay.ScrollToEnd();
            }
        }


        /// <summary>
        /// Upload Button handler
        /// </summary>
        private void Button_Download_Click(object sender, RoutedEventArgs e)
        {
            // Without a port, the button does nothing.
            if( _TargetPort == null )
            {
                return;
            }

            // Do not clear document before printing this title
            AppendText("\n!!! Select upload File !!!\n");
            ClearInputDocument();

            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            // Two filter choices: the two named extensions, or all files.
            dlg.Filter = "TALBEZO files (*.AAA;*.BBB)|*.aaa;*.bbb|All files (*.*)|*.*";

            // Initialize start directory to "my documents"
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // If open file dialog box pressed "Open" [OK] button, create file and process
            if (dlg.ShowDialog() == true)
            {
                // Only an accepted dialog starts a Y-Modem send of the chosen file; cancelling
                // sends nothing.
                _TargetPort.YModemSend(dlg.FileName);
            }

            SetFocusToInput();
        }


        /// <summary>
        /// Append colored text to the terminal display control.
        /// </summary>
        private void AppendText(string text)
        {
            // Writes straight to _para with no dispatcher hop, so it must run on the UI thread. It
            // neither reassigns the document nor scrolls.
            var range = new System.Windows.Documents.Run(text);
            range.Foreground = System.Windows.Media.Brushes.Red;
            _para.Inlines.Add(range);
        }


        /// <summary>
        /// Clear Button handler
        /// </summary>
        private void Button_Clear_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clears both the display and the input, unlike Upload, which clears only the input.
            ClearInputFields();
        }
        

        /// <summary>
        /// Clear display document and all input controls
        /// </summary>
        private void ClearDisplayDocument()
        {
            // Clear out old display strings
            _para.Inlines.Clear();
        }


        /// <summary>
        /// Clear input document and all input controls
        /// </summary>
        private void ClearInputDocument()
        {
            // Clear out old input strings
            InputTextCtrl.Text = string.Empty;
        }
        

        /// <summary>
        /// Maximix Button handler
        /// </summary>
        private void Button_Maximize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Normal switches to maximized; any other state, including minimized, is handled by
            // ApplicationMinimize.
            if (this.WindowState == System.Windows.WindowState.Normal)
            {
                ApplicationMaximize();
            }
            else
            {
                ApplicationMinimize();
            }
        }


        private void ApplicationMaximize()
        {
            this.WindowState = System.Windows.WindowState.Maximized;
            MaxMinButton.Content = "_Minimize";
            SetFocusToInput();
        }

        /// <summary>
        /// Sets the window to Normal (restored), not Minimized, and relabels the button to offer
        /// maximizing.
        /// </summary>
        private void ApplicationMinimize()
        {
            this.WindowState = System.Windows.WindowState.Normal;
            MaxMinButton.Content = "_Maximize";
            SetFocusToInput();
        }

        private void SetFocusToInput()
        {
            // Asks for traversal to the next focusable element, starting from InputTextCtrl.
            this.InputTextCtrl.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
        }

        /// <summary>
        /// Used by the Clear button and the cls and login commands.
        /// </summary>
        private void ClearInputFields()
        {
            ClearDisplayDocument();
            ClearInputDocument();
            SetFocusToInput();
        }


        /// <summary>
        /// Compares the whole text, ignoring case, against cls, max, min and login. "CLS" matches,
        /// but " cls" or "cls x" does not and is sent to the target. Returns true when the text was
        /// handled here, which tells SendTextToTarget not to send it.
        /// </summary>
        private bool InputPrePreprocess(ref string text)
        {
            // CLS
            if (String.Compare(text, "cls", true) == 0)
            {
                ClearInputFields();
                return(true);
            }

            // MAX
            if (String.Compare(text, "max", true) == 0)
            {
                ApplicationMaximize();
                ClearInputDocument();
                return (true);
            }

            // MIN
            if (String.Compare(text, "min", true) == 0)
            {
                ApplicationMinimize();
                ClearInputDocument();
                return (true);
            }


            // LOGIN  (for idle logoff cases.)
            if (String.Compare(text, "login", true) == 0)
            {
                // The display is cleared before the login sequence is resent.
                ClearInputFields();
                TargetLogin(_Pswd);
                return (true);
            }



            return (false);
        }


        /// <summary>
        /// Keeps the button label in step when the state changes some other way, such as from the
        /// title bar. A minimized state leaves the label unchanged.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            switch(this.WindowState)
            {
                case WindowState.Maximized:
                    MaxMinButton.Content = "_Minimize";
                    break;

                case WindowState.Normal:
                    MaxMinButton.Content = "_Maximize";
                    break;

            }

        }
    }
}
