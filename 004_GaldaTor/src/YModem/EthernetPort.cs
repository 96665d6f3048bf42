/*
 * Carries YModem and plain traffic over a TCP connection through the IYModemPort interface.
 * Initialize connects and starts a background reader. Each chunk is read under the static
 * _PortLock, has doubled 0xFF bytes collapsed and is stored in _data and _length. Under the static
 * _ArbiterLock it then goes to one of the parent's handlers, chosen by the current ArbiterMode,
 * and those handlers pull the bytes back through BytesToRead and Read. Outgoing strings are sent
 * as ASCII, and outgoing byte buffers have every 0xFF doubled. The reader ends when a read yields
 * no bytes.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using TalbezoLogger;

namespace YModem
{
  public class EthernetPort : YModemPort.IYModemPort
  {
    private const int RX_BUFFER_SIZE = 65535;
    /// <summary>
    /// The send buffer holds 65535 bytes, so a stuffed send must fit in it: a buffer made only of
    /// 0xFF bytes can be at most 32767 bytes long.
    /// </summary>
    private const int TX_BUFFER_SIZE = 65535;

    // Mechanism to lock the critical sections when 
    // we want to switch between YModem receive or recieve and/or direct mode.
    public enum ArbiterMode
    {
        DIRECT = 0,
        YMODEM_RX_OUTER = 1,
        YMODEM_RX_INNER = 2,

        YMODEM_TX_OUTER = 3,
        YMODEM_TX_INNER = 4,
    };

    /// <summary>
    /// Takes the same lock as dispatch, so a mode change from another thread waits until the
    /// handler in progress returns. Monitor is re-entrant, so a handler can change the mode on the
    /// reader thread itself.
    /// </summary>
    public void SetArbiter( ArbiterMode Setting )
    {
        Monitor.Enter( _ArbiterLock );
        _ArbiterMode = Setting;
        string message = "Set Arbiter to : " + Setting;
        LogClass.LogFile(LogClass.LogFilter.LEVEL_5, message, "", LogClass.LogType.CUSTOMER_SITE);
        LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "Setting Arbiter Mode to: ", Setting.ToString(), LogClass.LogType.CUSTOMER_SITE);
        Monitor.Exit( _ArbiterLock );
    }

    public 
    ArbiterMode GetArbiter()
    {
        Monitor.Enter( _ArbiterLock );

        try
        {
            return _ArbiterMode;
        }
        finally
        {
            Monitor.Exit( _ArbiterLock );
        }
    }


    //
    // Arbitrate Data retrieve based on YMODEM active state
    //
    private void ArbiterDataReceived()
    {
      // DIRECT hands the data to _Parent._Parent.PortDataReceivedFunc, and the two OUTER modes go
      // to the parent's outer send or receive handler. Both INNER modes go to Port_DataReceived.
      // The handler runs on the reader thread, so no new data is read until it returns.
      LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "In Arbiter::ArbiterDatareceived: ", "Before Monitor.Enter", LogClass.LogType.CUSTOMER_SITE);
      Monitor.Enter( _ArbiterLock );
      LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "In Arbiter::ArbiterDatareceived: ", "After Monitor.Enter", LogClass.LogType.CUSTOMER_SITE);
      LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "Arbiter Mode: ", _ArbiterMode.ToString(), LogClass.LogType.CUSTOMER_SITE);

      // Released in finally, so a handler that throws does not keep the static lock held.
      try
      {
      switch (_ArbiterMode)
      {
        case ArbiterMode.DIRECT:
            {
                // Reads _data without using it up, so the handler called next sees the same bytes.
                string text = Debug_GetStringFromPort();
                _Parent._Parent.PortDataReceivedFunc( this, null );
            }
            break;

        case ArbiterMode.YMODEM_TX_OUTER:
            {
                string text = Debug_GetStringFromPort();
                _Parent.Port_DataSendYModemOuter( this, null );
            }
            break;

        case ArbiterMode.YMODEM_RX_OUTER:
            {
                string text = Debug_GetStringFromPort();
                _Parent.Port_DataReceivedYModemOuter( this, null );
            }
            break;

        case ArbiterMode.YMODEM_TX_INNER:
            {
                string text = Debug_GetStringFromPort();
                _Parent.Port_DataReceived( this, null );
            }
            break;

        case ArbiterMode.YMODEM_RX_INNER:
            {
                string text = Debug_GetStringFromPort();
                _Parent.Port_DataReceived( this, null );
            }
            break;

        default:
            Debug.Assert( false, "Arbiter mode used is not defined" );
            break;
      }
      }
      finally
      {
        Monitor.Exit( _ArbiterLock );
      }

      LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "Exiting Arbiter::ArbiterDatareceived: ", "", LogClass.LogType.CUSTOMER_SITE);
    }

    /// <summary>
    /// Static, so these locks are shared by every EthernetPort instance in the process.
    /// </summary>
    private static object _ArbiterLock = new object();
    private static object _PortLock = new object();
    private ArbiterMode _ArbiterMode = ArbiterMode.DIRECT;
    // The last read ended on the first 0xFF of a stuffed pair, whose second 0xFF begins the next.
    private bool _PairSplit = false;

    private YModem _Parent = null;
    private Thread _thread = null;
    /// <summary>
    /// Length and bytes of the latest de-stuffed chunk. The reader thread replaces both on each
    /// read, and BytesToRead and Read serve from them.
    /// </summary>
    private int _length = 0;
    private Byte[] _data = null;
    private TcpClient client = null;
    IPEndPoint serverEndPoint = null;
    NetworkStream clientStream = null;
    string _IpAddress = null;
    int _IpPort = 0;


    public EthernetPort( YModem Parent, string IpAddress, int IpPort )
    {
      _Parent = Parent;
      _IpAddress = IpAddress;
      _IpPort = IpPort;
    }

    ~EthernetPort()
    {
    }

    /// <summary>
    /// IPAddress.Parse and Connect throw on a malformed address or a failed connection, and nothing
    /// here catches that, so the reader thread starts only once connected.
    /// </summary>
    public void Initialize()
    {
      client = new TcpClient();
      serverEndPoint = new IPEndPoint( IPAddress.Parse( _IpAddress ), _IpPort );

      client.Connect( serverEndPoint );
      System.Console.WriteLine( "***WespToWin*** Opening NSP Port: {0}", "" );

      clientStream = client.GetStream();

      System.Console.WriteLine( "***WespToWin*** Starting NSP Worker Thread" );
      StartThread();
    }

    /// <summary>
    /// Closing the client makes the reader's pending Read fail. ReceiveData turns that failure into
    /// 0, which ends ThreadProc.
    /// </summary>
    public void ShutDown()
    {
      client.Close();
    }

    private void StartThread()
    {
      _thread = new Thread( new ThreadStart( ThreadProc ) );
      _thread.IsBackground = true;
      _thread.Name = "Ethernet Port Thread";

      System.Console.WriteLine( "***WespToWin*** Starting NSP Worker Thread" );
      _thread.Start();
    }

    //
    // Receive data from TCP client (EMS)
    //
    public int ReceiveData( byte[] data )
    {
      // Blocks until the stream yields data and returns the byte count. The count is 0 when the
      // peer closed the connection or the read threw. Because the lock is static, reads on
      // different instances never overlap.
      Monitor.Enter( _PortLock );

      try
      {
        LogClass.LogFile( LogClass.LogFilter.LEVEL_5, "Before ReceiveData Call", "", LogClass.LogType.CUSTOMER_SITE );
        int length = clientStream.Read( data, 0, data.Length );
        LogClass.LogFile( LogClass.LogFilter.LEVEL_5, "After ReceiveData Call", "", LogClass.LogType.CUSTOMER_SITE );
        String DebugString = String.Empty;
        DebugString = System.Text.Encoding.ASCII.GetString( data, 0, length );
        string rxDbg = DebugString;
        LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "E Recv:", rxDbg, LogClass.LogType.CUSTOMER_SITE);
        LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "E Recv:", rxDbg, LogClass.LogType.CUSTOMER_SITE);
        return length;
      }
      catch( Exception ex )
      {
        System.Console.WriteLine( ex.Message );
      }

      finally
      {
        Monitor.Exit( _PortLock );
      }

      return 0;
    }

    //
    // DeStuff incoming data (e.g. 0xFF, 0xFF becomes 0xFF)
    //
    public int DeStuffData( byte[] InBuffer, out Byte[] TargetData, int length )
    {
        // Collapses each 0xFF 0xFF pair to one 0xFF, so 41 FF FF 42 gives 41 FF 42. A chunk ending
        // in a single FF yields nothing for it and sets _PairSplit, so a next chunk starting FF 42
        // gives FF 42. A lone FF anywhere else is dropped. Output is never longer than input, so a
        // buffer of length bytes suffices.
        try
        {
            Byte[] TempData = new Byte[length];

            int indexTemp = 0;
            int DeStuffCount = 0;
            bool PairSplit = _PairSplit;
            _PairSplit = false;

            for( int index = 0; index < length; index++ )
            {
                if( InBuffer[index] == 0xFF )
                {
                    if( index == 0 && PairSplit )
                    {
                        TempData[indexTemp++] = 0xFF;
                    }
                    else if( index + 1 < length && InBuffer[index + 1] == 0xFF )
                    {
                        TempData[indexTemp++] = 0xFF;
                        index++;
                        DeStuffCount++;
                    }
                    else
                    {
                        // Only a lone FF in the last position sets the flag; a lone FF before the
                        // end leaves it false.
                        _PairSplit = index + 1 == length;
                    }
                }
                else
                {
                    TempData[indexTemp++] = InBuffer[index];
                }
            }

            int TargetLength = indexTemp;

            TargetData = new Byte[TargetLength];
            Array.Resize( ref TargetData, TargetLength );
            Array.Copy( TempData, TargetData, TargetLength );

            return TargetLength;
        }
        catch( Exception ex )
        {
            LogException( System.Reflection.MethodBase.GetCurrentMethod().Name );
            System.Console.WriteLine( ex.Message );
        }

        finally
        {
        }

        // Reached only when the copy above threw; the caller then gets null data and a length of
        // 0.
        Debug.Assert( false, "Should not occur" );
        TargetData = null;
        return 0;
    }

    //
    // Thread to Receive/DeStuff incoming data
    //
    public void ThreadProc()
    {
      // Each pass allocates fresh buffers and trims the received one to its length. It then
      // de-stuffs that buffer into _data and _length before dispatching, and a zero-length read
      // ends the thread.
      try
      {
        while( true )
        {
          _data = new Byte[RX_BUFFER_SIZE];
          Byte[] data = new Byte[RX_BUFFER_SIZE];

          //
          // Receive incoming data
          //
          int length = ReceiveData( data );
          Array.Resize( ref data, length );

          if( length > 0 )
          {
            // Trace
            string rxData = Encoding.UTF8.GetString( data, 0, length );

            //
            // DeStuff incoming data (i.e. 0xFF, 0xFF becomes 0xFF)
            //
            _length = DeStuffData( data, out _data, length);
            ArbiterDataReceived();
          }
          else
          {
            // 0 bytes: the link is closed (ShutDown, or the target hung up), so the thread ends.
            return;
          }
        }
      }
      catch( Exception e )
      {
          LogException( System.Reflection.MethodBase.GetCurrentMethod().Name );
          Debug.Assert( false, "Ethernet Read thread exception", e.Message );
      }
    }

    /// <summary>
    /// ASCII encoding yields only bytes below 0x80, so no 0xFF can appear and no stuffing is
    /// needed. Characters outside ASCII are sent as '?'.
    /// </summary>
    public void SendMessage( string msg )
    {
      //
      // Translate incoming data to ASCII
      //
      ASCIIEncoding encoder = new ASCIIEncoding();
      byte[] data = encoder.GetBytes(msg);

      //
      // Send to TCP client (EMS))
      //
      clientStream.Write(data, 0, data.Length);
      clientStream.Flush();
    }

    //
    // SendMesage with 0xFF data allowance (0xFF becomes 0xFF, 0xFF) for YModem
    //
    public void SendMessage( byte[] buffer, int offset, int count )
    {
        // for YMODEM receive, this should always be 0
        //  YMODEM receive data should also be appended w/ 0xFF, 0xFF
      Debug.Assert( offset <= 0, "SendMessage() offset greater than." );
      // Doubles every 0xFF, so 01 FF 02 is sent as 01 FF FF 02, four bytes. The input is read from
      // index 0 and offset is used as the start in TxBuffer when writing, so callers pass 0 as the
      // assertion expects.
      byte[] TxBuffer = new byte[TX_BUFFER_SIZE];

      int TxIndex = 0;

      //
      // Append 0xFF with 0xFF, 0xFF for interface level serialization
      //
      for( int index = 0; index < count; index++ )
      {
          TxBuffer[TxIndex++] = buffer[index];

          if( buffer[index] == 0xFF )
          {
              TxBuffer[TxIndex++] = buffer[index];
          }
      }

      clientStream.Write( TxBuffer, offset, TxIndex );
      clientStream.Flush();
    }

    //
    // Used by YModem for internal serial emulation
    //
    #region IYModemPort Members

    public void Write( string text )
    {
      SendMessage( text );
    }

    public void Write( byte[] buffer, int offset, int count )
    {
      SendMessage( buffer, offset, count );
    }

    /// <summary>
    /// Always reports open; the TCP connection is made in Initialize, and Open itself asserts.
    /// </summary>
    public bool IsOpen
    {
      get
      {
        return true;
      }
    }

    public void Open()
    {
      Debug.Assert( false, "Call Not Supported" );
    }

    /// <summary>
    /// Discarding and event attachment do nothing here. Received data reaches handlers through
    /// ArbiterDataReceived, not through a SerialDataReceived handler.
    /// </summary>
    public void DiscardInBuffer()
    {
    }

    public void DiscardOutBuffer()
    {
    }

    public void AttachCom( System.IO.Ports.SerialDataReceivedEventHandler EventHandler )
    {
    }

    public void DetachCom( System.IO.Ports.SerialDataReceivedEventHandler EventHandler )
    {
    }

    /// <summary>
    /// Reading does not lower this count; it stays at the latest chunk's length until the reader
    /// thread replaces the chunk.
    /// </summary>
    public int BytesToRead
    {
      get 
      {
        return _length;
      }
    }

    /// <summary>
    /// Copies count bytes from the start of _data to the start of buffer, ignoring offset. A count
    /// larger than either array makes BlockCopy throw ArgumentException.
    /// </summary>
    public int Read( byte[] buffer, int offset, int count )
    {
      Buffer.BlockCopy( _data, 0, buffer, 0, count );
      return count;
    }


    #endregion

    /// <summary>
    /// Copies the whole current chunk and decodes it as UTF-8 text.
    /// </summary>
    private string Debug_GetStringFromPort()
    {
      //
      // Get Rx data from stream
      //
      int length = ((YModemPort.IYModemPort)this).BytesToRead;
      Byte[] readData = new Byte[length];
      ((YModemPort.IYModemPort)this).Read( readData, 0, length );

      // Trace
      string text = Encoding.UTF8.GetString( readData );
      return text;
    }

    private void LogException( string MethodName )
    {
        // The first part names the declaring type, EthernetPort, and the failing method goes as
        // the second part, at LEVEL_1 in the CUSTOMER_SITE log.
        string Message = String.Format( "!!! Error - {0} Exception: ", System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
        LogClass.LogFile( LogClass.LogFilter.LEVEL_1, Message, MethodName, LogClass.LogType.CUSTOMER_SITE );
    }
  }
}
