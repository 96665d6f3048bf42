using System;
using System.Runtime.Remoting;

namespace GaldaTor
{
    /// <summary>
    /// Enumeration identifying the source of each request, i.e. the client
    /// (either Admin or Automation) or the target device.
    /// </summary>
    public enum Source
    {
        /// <summary>
        /// Tells a queued request's handler which side it came from, so replies can be routed to
        /// the other side.
        /// </summary>
        TALBEZO_CLIENT,  //Client is the source of the request
        TARGET,      //Target is the source of the request
    }

    /// <summary>
    /// Enumeration identifying the interface to the target hardware, which may
    /// be the network or the USB serial port.
    /// </summary>
    public enum TargetType
    {
        /// <summary>
        /// Chooses how the target device is reached; network, direct USB serial, or serial through
        /// a modem.
        /// </summary>
        NETWORK,            //Indicates the Target is the Network
        SERIAL,             //Indicates the Target is on the USB Serial Port
        SERIAL_MODEM,       //Indicates the Target is the Serial Modem Connection
    }

    /// <summary>
    /// Interface implemented by this conditional thread
    /// </summary>
    public interface IEventQueue
    {
        void Initialize();
        /// <summary>
        /// Every request, from the client or the target, enters through this one entry point tagged
        /// with its source.
        /// </summary>
        void Put(Source Source, String Data);

        //Property identifying the target communication type, either Serial or Network
        TargetType IsSerialPort { get; set; }

        String TargetPortData { get; set; }
        String TalbezoPortData { get; set; }
        /// <summary>
        /// Gives up the target port so another user of the link can open it.
        /// </summary>
        void TargetPortRelease();
    }
}
