/*
 * Wraps the shell's command-line splitter so that one command-line string becomes a managed string
 * array, and declares a delegate shape for window message handlers. CommandLineToArgvW calls the
 * native function, copies each returned wide string into a managed string, and frees the native
 * block in a finally, so it is released even if copying throws.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Interop;

namespace Microsoft.Shell
{
    // ReSharper disable InconsistentNaming

    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        /// <summary>
        /// Returns one native block holding numArgs pointers to Unicode strings, which the caller
        /// must release with LocalFree.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argv = IntPtr.Zero;
            try
            {
                int numArgs = 0;
                
                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                // A zero pointer means the split failed; the parameterless Win32Exception takes
                // the last Win32 error code.
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                var result = new string[numArgs];

                for (int i = 0; i < numArgs; i++)
                {
                    // Each entry is pointer-sized, so entry i lies i times IntPtr size bytes into
                    // the array; with 8-byte pointers, the third argument is read at offset 16.
                    IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currArg);
                }

                return result;
            }
            finally
            {
                // Frees the block only after all strings have been copied into managed memory; the
                // return value is not checked.
                IntPtr p = _LocalFree(argv);
            }
        }

        /// <summary>
        /// Handlers report through handled whether they consumed the message.
        /// </summary>
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }

    /// <summary>
    /// Window message identifiers, as MessageHandler receives them; no message is handled by name
    /// here.
    /// </summary>
    internal enum WM
    {
    }

    // ReSharper restore InconsistentNaming
}
