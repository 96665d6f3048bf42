using System;
using TalbezoLogger;

namespace GaldaTor
{
    /// <summary>
    /// AlvoFen's queue: target text goes straight to the terminal display. A terminal has no state
    /// machine, and nothing waits on the queue.
    /// </summary>
    public class EventQueue : IEventQueue
    {
        private AlvoFen.MainWindow _Parent;
        public string TargetPortData { get; set; }
        public string TalbezoPortData { get; set; }
        public TargetType IsSerialPort { get; set; }

        public EventQueue(AlvoFen.MainWindow Parent)
        {
            _Parent = Parent;
        }

        public void Initialize()
        {
        }

        public void Put(Source Source, string Data)
        {
            switch (Source)
            {
                case Source.TARGET:
                    LogClass.LogFile(LogClass.LogFilter.LEVEL_DEBUG, "EvntQueue::Put from TALBEZO_TARGET: ", Data, LogClass.LogType.CUSTOMER_SITE);
                    _Parent.WriteTerminalDisplay(Data);
                    break;

                case Source.TALBEZO_CLIENT:
                    LogClass.LogFile(LogClass.LogFilter.LEVEL_DEBUG, "EvntQueue::Put from TALBEZO_CLIENT: ", Data, LogClass.LogType.CUSTOMER_SITE);
                    TalbezoPortData = Data;
                    break;
            }
        }

        /// <summary>
        /// Nothing waits on this queue, so there is nothing to release.
        /// </summary>
        public void TargetPortRelease()
        {
        }
    }
}
