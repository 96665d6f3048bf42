using System.Linq;
using System.Windows;

namespace GaldaTor
{
    /// <summary>
    /// Tells whether queued data came from this client or from the switch.
    /// </summary>
    public enum Source
    {
        TALBEZO_CLIENT,
        TARGET
    }




    public enum TargetType
    {
        NETWORK,
        SERIAL,
        SERIAL_MODEM
    }



    /// <summary>
    /// Buffers data moving between the terminal and the target port. The implementation decides
    /// when queued data is flushed.
    /// </summary>
    public interface IEventQueue
    {
        /// <summary>
        /// Initialize values.
        /// </summary>
        void Initialize(); 

        /// <summary>
        /// Put data into the queue.  We determine when data is flushed.
        /// </summary>
        void Put(Source Source, string Data);


        /// <summary>
        /// Lets others know connection is NULL MODEM.  There is an expectation that 
        /// the TALBEZO protocol may differ.  When a NULL MODEM stream is being used some 
        /// some informaion is suppressed.
        /// </summary>
        TargetType IsSerialPort { get; set; }



        // Raw Target port data.  This is where we store the dat after parsing the 
        // TALBEZO protocol.

        /// <summary>
        /// A specific context of target port data used to capture a snap shot of 
        /// information used to diagnose failures.
        /// </summary>
        string TargetPortData { get; set; }


        /// <summary>
        /// TargetPortData must be protected by a critical section if used by more
        /// than one thread.  The app must release this critical section when all
        /// of the data has been consumed.  
        /// </summary>
        void TargetPortRelease();

        /// <summary>
        /// Returns the data received from the target port and talbezo.
        /// </summary>
        string TalbezoPortData { get; set; }
    }
}
