using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace GaldaTor
{
    /// <summary>
    /// This class is the main window class of an application intended to 
    /// provide an GaldaTor that provides support for an TALBEZO Client.  
    /// The Client may be either the Admin UI or Automation application.
    /// </summary>
    public partial class MainWindow : Window
    {
        WespToWin _WespToWin;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Note that many methods of the target device API will not be ready 
        /// until the window is initialized.  But is safe to call or use
        /// methods in the OnInitialize() override method.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInitialized(EventArgs e)
        {
            // Created here rather than in the constructor because the target device API is not
            // ready until the window is initialized.
            _WespToWin = new WespToWin(this);
            _WespToWin.Initialize();

            base.OnInitialized(e);
        }

        /// <summary>
        /// This event handler responds to attempt to close the application.
        /// Buy selecting 'X' in the task bar of the application.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is never cancelled here, so shutdown always proceeds after the bridge has
            // been told.
            ApplicationClosing();
        }

        private void Button_Click_Test_1(object sender, RoutedEventArgs e)
        {
            _WespToWin.Test_1();
        }

        private void Button_Click_Test_2(object sender, RoutedEventArgs e)
        {
            _WespToWin.Test_2();
        }

        private void ApplicationClosing()
        {
            _WespToWin.ApplicationClosing();
        }


        private void Button_Click_Test_3(object sender, RoutedEventArgs e)
        {
        }

        private void Button_Click_Logoff(object sender, RoutedEventArgs e)
        {
            // Blank lines first bring the device menu to a known prompt before the logoff keys are
            // sent.
            _WespToWin.Test_SendDataToTarget("\r\n");
            _WespToWin.Test_SendDataToTarget("\r\n");
            _WespToWin.Test_SendDataToTarget("REM");
            _WespToWin.Test_SendDataToTarget("\r\n");
            // Menu keystroke sent as its own write, followed by several line ends to step through
            // the following prompts.
            _WespToWin.Test_SendDataToTarget("9");
            _WespToWin.Test_SendDataToTarget("\r\n");
            _WespToWin.Test_SendDataToTarget("\r\n");
            _WespToWin.Test_SendDataToTarget("\r\n");
        }

        private void Button_Click_Logon(object sender, RoutedEventArgs e)
        {
        }

        private void Button_Click_Iml(object sender, RoutedEventArgs e)
        {
            // The command and its line end go in two separate sends; the device only acts once the
            // line end arrives.
            _WespToWin.Test_SendDataToTarget("IML");
            _WespToWin.Test_SendDataToTarget("\r\n");
        }

        private void Button_Click_Send_SmitX_smi_gz(object sender, RoutedEventArgs e)
        {
            _WespToWin.Test_YmodemSend();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            _WespToWin.Test_SendDataToTarget("1\r\n");
        }

        private void Button_Click_Receive_File(object sender, RoutedEventArgs e)
        {
            // The menu choice must be sent before the receive starts, so the device is already
            // transmitting when YModem begins listening.
            _WespToWin.Test_SendDataToTarget("1\r\n");  //Menu Item to Download Software
            _WespToWin.Test_YmodemReceive();
        }

        private void Button_Click_CrLf(object sender, RoutedEventArgs e)
        {
            _WespToWin.Test_SendDataToTarget("\r\n");
        }

        private void Button_GetState(object sender, RoutedEventArgs e)
        {
            // Returns the state machine's current state as a bare number, shown unchanged in the
            // message box.
            int s = _WespToWin.GetCurrentState();
            
            string message = String.Format("Current State: {0}", s);

            MessageBox.Show(message, "State Machine");

        }

        private void Button_SetState(object sender, RoutedEventArgs e)
        {
            _WespToWin.SetCurrentState();
        }

        private void Button_Test_Click(object sender, RoutedEventArgs e)
        {
            _WespToWin.TestButton();
        }

        /// <summary>
        /// Compares case-insensitively; only "TRUE" shows the window, and any other text, including
        /// an empty string, collapses it. A null value throws.
        /// </summary>
        public void SetAppVisibility (String Value)
        {
            String visibility = Value.ToUpper();
            switch (visibility)
            {
                case "TRUE":
                    this.Visibility = System.Windows.Visibility.Visible;
                    break;
                default:
                    this.Visibility = System.Windows.Visibility.Collapsed;
                    break;
            }
        }

    }  //class MainWindow
}  //namespace GaldaTor
