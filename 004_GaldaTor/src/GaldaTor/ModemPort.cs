using System;
using System.Diagnostics;
using System.Windows;
using QUATENOR.Commdrv;
using static QUATENOR.Commdrv.CdrvLibNet;


namespace GaldaTor
{
    public class ModemPort : SerialPort, ITargetPort
    {
        string _PhoneNumber;

        public ModemPort(
            string YModemReceiveDirectory,
            IEventQueue EventQueue,
            int ComPort, 
            int BaudRate, 
            string PhoneNumber)
            : base(
            YModemReceiveDirectory,
            EventQueue,
            ComPort, 
            BaudRate)
        {
            _PhoneNumber = PhoneNumber;
        }

        /// <summary>
        /// Empty finalizer. It releases nothing, so hanging up and closing the port depend on
        /// ClosePort being called explicitly.
        /// </summary>
        ~ModemPort() { }

        public override void OpenPort()
        {
            // The base port must be open before dialing, because OpenModem uses _Port and does not
            // work on a closed port.
            base.OpenPort();

            if (_Status == CommStatus.NoError)
            {
                OpenModem();
            }
        }

        // Doesn't work right if Com port is not already open!!!
        private void OpenModem()
        {
            Console.WriteLine("Dialing");

            ModemDialMode DialingMode = ModemDialMode.Tone;

            // Tone dialing is always used. The number is passed to ModemDial unchanged.
            CommStatus Status = _Port.ModemDial(DialingMode, _PhoneNumber);

            if (Status != CommStatus.NoError)
            {
                // "NoError" means no error on dial.
                string ErrorMessage;

                ErrorMessage = string.Format("Modem Dial Failure: {0}\n", Status);

                Console.WriteLine(ErrorMessage);

                MessageBox.Show(ErrorMessage);
                // After a dial failure the error is reported and asserted, and left in _Status, so
                // Initialize sees that the port is not connected.
                Debug.Assert(false, ErrorMessage);
                _Status = Status;
            }
            else
            {
                Console.WriteLine("Waiting for connection");

                // Wait for modem to dial and connect
                CommStatus ConnectStatus = _Port.ModemConnect();
                _Status = ConnectStatus;

                switch (ConnectStatus)
                {
                    case CommStatus.NoModemResponse:
                        Console.WriteLine("No Modem Response");
                        break;
                    case CommStatus.NoDialTone:
                        Console.WriteLine("No Dial Tone");
                        break;
                    case CommStatus.NumberBusy:
                        Console.WriteLine("Number is busy");
                        break;
                    case CommStatus.NoError:
                        Console.WriteLine("Modem Connected");
                        break;
                    case CommStatus.NoAnswer:
                        Console.WriteLine("No Answer");
                        break;
                    case CommStatus.Unknown:
                        Console.WriteLine("Unknown");
                        // Only an unknown connect result throws. No answer, busy, no dial tone and
                        // no modem response are logged and left in _Status for Initialize.
                        throw new Exception("Contoso Serial Modem Unknown Eception - Can occur when a call is " +
                            "answered as a voice call instead of serial modem call.");
                    default:
                        Debug.Assert(false, "Modem Connect condition not handled: ",
                             ConnectStatus.ToString());
                        break;
                }
            }

            Console.WriteLine("Hit <RETURN> to exit");
            // This blocks the calling thread until a line is read from the console, on every open,
            // whether or not the connection succeeded.
            Console.ReadLine();
        }

        public override void ClosePort()
        {
            // Hang up first, while the port is still open. CloseModem fails once the base port is
            // closed.
            CloseModem();
            base.ClosePort();
        }

        // Doesn't work right if Com port is not already open!!!
        private void CloseModem()
        {
            Console.WriteLine("Hanging up");

            CommStatus HangupResult = _Port.ModemHangup();
                
            if (HangupResult != CommStatus.NoError) 
            {
                Console.WriteLine("Error hanging up phone");
                // On a hangup error this blocks for console input. The base port is still closed
                // afterwards.
                Console.ReadLine();                        
            }
        }
   } // class ModemPort
} // namespace GaldaTor;
