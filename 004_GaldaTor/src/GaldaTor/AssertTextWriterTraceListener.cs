/*
 * Adds an assertion hook to a text-writer trace listener. Both Fail overloads pass their text to
 * ShowStack. ShowStack writes the message and the current call stack to the listener's writer and
 * flushes it. It then shows a Yes/No box and calls Debugger.Break when the user picks Yes.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Windows;

namespace GaldaTor
{
    class AssertTextWriterTraceListener : TextWriterTraceListener
    {
        public AssertTextWriterTraceListener(System.IO.TextWriter w)
            : base(w) { }
        public AssertTextWriterTraceListener(System.String s) : base(s) { }
        public AssertTextWriterTraceListener() : base() { }


        public override void Fail(string message)
        {
            ShowStack(message);
        }

        public override void Fail( string message1, string message2="" )
        {
            ShowStack( message1, message2 );
        }

        private void ShowStack( string message1, string message2="" )
        {
            var stackTrace = new StackTrace();
            string stackFrames = stackTrace.ToString();

            string assertMessage = message1 + "\n\n" + message2 + "\n\n\nLaunch debugger? \n\n" + stackTrace.ToString();
            WriteLine(assertMessage);
            WriteLine("\n\n");
            Flush();

            // No is the default result, so dismissing the box with Enter carries on without
            // breaking.
            MessageBoxResult d = MessageBox.Show(assertMessage, "Assert failed!", MessageBoxButton.YesNo, MessageBoxImage.Hand, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

            if (d == MessageBoxResult.Yes )
            {
                Debugger.Break();
            }
        }


    }
}
