using System.Collections.Generic;

namespace Microsoft.Shell
{
    /// <summary>
    /// Interface implemented by an application that allows only a single
    /// running instance.
    /// </summary>
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Receives the command line of a later instance that was refused; the return value reports
        /// whether it was handled.
        /// </summary>
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
