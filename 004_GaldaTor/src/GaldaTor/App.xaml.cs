using System;
using System.Windows;
using System.Collections.Generic;
using Microsoft.Shell;

namespace GaldaTor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        /// <summary>
        /// Passed to the single-instance check as the instance identifier, so every copy of the
        /// server must use the same string to detect one another.
        /// </summary>
        private const string Unique = "LorritorGaldaTor";

        /// <summary>
        /// WPF requires the main thread to be single-threaded apartment; this attribute is needed
        /// because Main is written by hand here instead of being generated from App.xaml.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // if this is the first instance of the app then 
            // start the application else exit
            if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
            {
                // The App object is only created after the instance check, so a second copy exits
                // without ever building a window.
                var application = new App();
                application.InitializeComponent();
                application.Run();

                // Allow single instance code to perform cleanup operations
                SingleInstance<App>.Cleanup();
            }
        }

        /// <summary>
        /// Implement signal received from subsequent instances.
        /// This is an interface implementation for ISingleInstance
        /// which is used to defeat multiple instances of the same app.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // handle command line arguments of second instance

            return true;
        }
    }
}
