using System;
using System.Windows;
using TalbezoLogger;

namespace AlvoFen
{
    /// <summary>
    /// Says the target is being connected while MainWindow connects and logs in.
    /// </summary>
    public class WindowStatus : Window
    {
        public WindowStatus()
        {
            Title = "AlvoFen";
            Content = "Connecting to the target...";
            Padding = new Thickness(20);
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// MainWindow calls this with false once the target is connected and logged in; its error
        /// path uses Window's own Close().
        /// </summary>
        public void Close(bool Failed)
        {
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "WindowStatus closing, failed: ", Failed.ToString(), LogClass.LogType.CUSTOMER_SITE);
            Close();
        }
    }
}
