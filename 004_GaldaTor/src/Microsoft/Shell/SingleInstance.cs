using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Microsoft.Shell
{
    /// <summary>
    /// Lets one instance of the application run. The first instance owns a named mutex and listens
    /// on a named pipe; a later one sends its command line through that pipe and exits, and the
    /// first instance's SignalExternalCommandLineArgs gets it on the UI thread.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex _SingleInstanceMutex;
        private static CancellationTokenSource _PipeClosing = new CancellationTokenSource();
        private static String _ChannelName;

        /// <summary>
        /// Returns true for the first instance. A later instance hands its command line to the
        /// first and gets false.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            bool firstInstance;
            _ChannelName = uniqueName + Environment.UserName;
            _SingleInstanceMutex = new Mutex(true, _ChannelName, out firstInstance);

            if (firstInstance)
            {
                new Thread(ListenForCommandLines) { IsBackground = true, Name = "Single Instance Pipe" }.Start();
            }
            else
            {
                SignalFirstInstance(NativeMethods.CommandLineToArgvW(Environment.CommandLine));
            }
            return firstInstance;
        }

        /// <summary>
        /// Releases the mutex and closes the pipe, which ends the listening thread.
        /// </summary>
        public static void Cleanup()
        {
            _PipeClosing.Cancel();
            if (_SingleInstanceMutex != null)
            {
                _SingleInstanceMutex.ReleaseMutex();
                _SingleInstanceMutex.Close();
                _SingleInstanceMutex = null;
            }
        }

        /// <summary>
        /// One argument a line, read by ListenForCommandLines in the first instance.
        /// </summary>
        private static void SignalFirstInstance(IList<string> args)
        {
            using (var pipe = new NamedPipeClientStream(".", _ChannelName, PipeDirection.Out))
            {
                pipe.Connect();
                using (var writer = new StreamWriter(pipe))
                {
                    foreach (string arg in args)
                    {
                        writer.WriteLine(arg);
                    }
                }
            }
        }

        private static void ListenForCommandLines()
        {
            try
            {
                while (true)
                {
                    using (var pipe = new NamedPipeServerStream(_ChannelName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        pipe.WaitForConnectionAsync(_PipeClosing.Token).GetAwaiter().GetResult();
                        var args = new List<string>();
                        var reader = new StreamReader(pipe);
                        for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                        {
                            args.Add(line);
                        }
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                            ((TApplication)Application.Current).SignalExternalCommandLineArgs(args)));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cleanup closed the pipe.
            }
        }
    }
}
