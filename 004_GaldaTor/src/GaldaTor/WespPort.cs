using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;                         //  Need for Thread Functions
using System.Net;                               //  Need for Socket functions
using System.Net.Sockets;                       //  Need for socket functions
using System.Text;                              //  Need for ASCII Encoder
using System.Windows;
using System.Windows.Threading;

namespace GaldaTor
{
    /// <summary>
    /// Accepts local clients and runs one thread per connection. Each read is queued as a command
    /// and answered once WespToWin signals it is done.
    /// </summary>
    public class WespPort : IWespPort
    {
        private IEventQueue _EventQueue;

        //Threads
        private TcpListener tcpListener;
        private Thread listenThread;

        //Outside Interface
        private WespToWin _Parent;


        int connectedClients = 0;
        public WespPort(WespToWin Parent, IEventQueue EventQueue)
        {
            _Parent = Parent;
            _EventQueue = EventQueue;
        }

        public void Initialize()
        {
            Server();
        }
        private void Server()
        {
            // Bound to loopback, so only processes on this machine can connect.
            tcpListener = new TcpListener(IPAddress.Loopback, _Parent._GetGaldaTorPort);
            // Background thread, so the endless accept loop does not keep the process alive on
            // exit.
            listenThread = new Thread(new ThreadStart(ListenForClients))
            {
                IsBackground = true,
                Name = "Wesp Port 1"
            };
            listenThread.Start();
        }
        private void ListenForClients()
        {
            tcpListener.Start();
            while(true){
                //blocks until a client has connected to the server
                TcpClient client = tcpListener.AcceptTcpClient();
                connectedClients++;
                //create a thread to handle communication with connected client
                // Background like the listener, so an open client connection does not keep the
                // process running after the window is closed.
                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm))
                {
                    IsBackground = true,
                    Name = "Wesp Port 2"
                };
                clientThread.Start(client);
            }
        }

        private delegate void WriteMessageDelegate(string msg);
        private void HandleClientComm(object client)
        {
            TcpClient tcpClient = null;
            NetworkStream clientStream = null;
            ASCIIEncoding encoder = null;
            try
            {
                //Initialize client comm
                tcpClient = (TcpClient)client;
                clientStream = tcpClient.GetStream();

                var message = new byte[4096];
                while(true)
                {
                    //Read
                    int bytesRead = 0;
                    try
                    {
                        // Each Read result is queued whole as one command of at most 4096 bytes,
                        // with no delimiter search. A client has to send one command and wait for
                        // the reply before sending the next.
                        bytesRead = clientStream.Read(message, 0, 4096);        //Wait for a Message
                    }
                    catch (Exception readException)
                    {
                        LogException(MethodBase.GetCurrentMethod().Name, "Part 1");
                        Debug.Assert(false, "TALBEZO Client read socket error: ", readException.Message);
                        break;
                    }
                    // Zero bytes means the client closed its side. The loop ends and finally
                    // closes the socket.
                    if (bytesRead == 0)
                    {
                        connectedClients--;
                        break;
                    }
                    //Process
                    encoder = new ASCIIEncoding();
                    var command = encoder.GetString(message, 0, bytesRead);
                    _EventQueue.Put(Source.TALBEZO_CLIENT, command);                //Add our Event to the Queue. May or may not need to wait.
                    // Blocks this client thread until WespToWin signals the lock, so "success"
                    // goes out only after the command has been handled.
                    _Parent._WespClientEventLock.WaitOne();                     //Wait for processing to occur.
                    //Respond
                    ResponseToClient("success", encoder, clientStream);
                }
            }
            catch (Exception e)
            {
                LogException(MethodBase.GetCurrentMethod().Name, "Part2");
                Debug.Assert(false, e.Message);
                //Return Something to client.
                string ErrorMessage = "WespPort: ";
                ErrorMessage += e.Message;
                // The client gets "failure" if it is still there, then WespToWin is told so it can
                // deal with the interrupted transaction.
                try
                {
                    ResponseToClient("failure", encoder, clientStream, e.Message);
                }
                catch (Exception)
                {
                    LogException(MethodBase.GetCurrentMethod().Name, "Part 3");
                }
                _Parent.HandleTransactionError();
            }
            finally
            {
                tcpClient.Close();
            }
        }

        private void ResponseToClient(string msg, ASCIIEncoding encoder, NetworkStream clientStream, string info = null)
        {
            // The reply is plain ASCII with no terminator, so the client reads "success" or
            // "failure" as raw bytes.
            byte[] buffer = encoder.GetBytes(msg);
            clientStream.Write(buffer, 0, buffer.Length);
            clientStream.Flush();
        }

        private void LogException(string MethodName, string Part)
        {
        }
    }
}
