/*
 * Writes log text through System.Diagnostics.Trace to one timestamped file per run. StartLog reads
 * the log directory and the maximum file age from ClientSettings, then points Trace at a new file
 * in the server or client directory. It deletes old .log files there and writes a header block.
 * After that, LogFile writes each message whose level passes LogLevel, stamped with the local
 * time, and header lines always pass. StartLog must run first, or lines go to whatever Trace
 * listeners exist at the time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using GaldaTor;

namespace TalbezoLogger
{
    internal class LogClass
    {
        const string GALDATOR_LOG_FILE_NAME = "GaldaTor-Server";
        const string TALBEZO_CLIENT_LOG_FILE_NAME = "GaldaTor-Client";

        static string _GaldaTorLogFileName = null;
        static string _TalbezoClientLogFileName = null;

        static string ClientLogFilePath { get; set; }
        static string ServerLogFilePath { get; set; }

        //
        // enumeration describes classes of log messages
        //
        public enum LogFilter 
        { 
            /// <summary>
            /// LEVEL_0 is never written, not even when LogLevel is LEVEL_0; LEVEL_HEADER is always
            /// written.
            /// </summary>
            LEVEL_0 = 0,
            LEVEL_1 = 1, 
            LEVEL_2 = 2, 
            LEVEL_3 = 3, 
            LEVEL_4 = 4, 
            LEVEL_5 = 5, 
            LEVEL_DEBUG = 6, 
            LEVEL_HEADER = 7 
        }; 

        // sets the log filter level or higher 
        static public LogFilter LogLevel { get; set; }
        /// <summary>
        /// Age limit for old log files. It starts at 1 from the static constructor and is replaced
        /// by the configured value in StartLog.
        /// </summary>
        static public uint MaxLogFileAgeMinutes { get; set; }

        public enum LogType 
        {
            GALDATOR = 0,
            CUSTOMER_SITE = 1 
        }

        static LogClass()
        {
            MaxLogFileAgeMinutes = 1;
        }

        public static void StartLog( LogType LogType)
        {
            try
            {
                GaldaTor.ClientSettings ClientConfig = new GaldaTor.ClientSettings();
                MaxLogFileAgeMinutes   = ClientConfig.GetMaxLogAge();

                // use different path for client log then for server log
                string LogFilePathName;
                // Both branches follow the same order. They get the directory, append a backslash
                // and a timestamped name, and attach the file listener. Only then do they clean
                // the directory and write the header, so the header lands in the new file.
                switch( LogType )
                {
                    case LogType.GALDATOR:
                        ClientConfig.GetLoggingServerFilePathFromClient(out LogFilePathName);
                        ServerLogFilePath = LogFilePathName;

                        LogFilePathName += "\\";
                        LogFilePathName += GetServerLogName();

                        AttachTraceListener(LogFilePathName);

                        CreateServerLog();
                        break;

                    case LogType.CUSTOMER_SITE:
                        ClientConfig.GetLoggingClientFilePathFromClient(out LogFilePathName);
                        ClientLogFilePath = LogFilePathName;

                        LogFilePathName += "\\";
                        LogFilePathName += string.Format("{0}-{1}.log", TALBEZO_CLIENT_LOG_FILE_NAME, GetTimeForFilename());
                        AttachTraceListener(LogFilePathName);

                        CreateClientLog();
                        break;

                    default:
                        Debug.Assert(false, "LogType not supported");
                        break;
                }
            }

            catch (Exception e)
            {
                // Any failure here, such as a missing directory or a file that cannot be opened,
                // shows the exception and shuts the WPF application down.
                MessageBox.Show(string.Format("Logging startup error: \n\n {0}", e), "Error");
                Application.Current.Shutdown();
            }
        }

        private static void AttachTraceListener(string LogFilePathName)
        {
            AssertTextWriterTraceListener myWriter = new AssertTextWriterTraceListener();
            // The StreamWriter creates the file, or overwrites one of the same name.
            myWriter.Writer = new StreamWriter(LogFilePathName);
            // AutoFlush makes each Trace write reach the file at once. Clear drops every listener
            // already attached, so from here on Trace output goes only to this file.
            Trace.AutoFlush = true;
            Trace.Listeners.Clear();
            Trace.Listeners.Add(myWriter);
        }

        private static string GetServerLogName()
        {
            return string.Format("{0}-{1}.log",
                                 GALDATOR_LOG_FILE_NAME,
                                 GetTimeForFilename());
        }
        static void CreateServerLog()
        {

            // Runs after the new file is opened, so the new file is listed too; its age is near
            // zero, so a positive limit keeps it.
            CleanLogDirectory( ServerLogFilePath );

            _GaldaTorLogFileName = string.Format("{0}-{1}.log",
                                                  GALDATOR_LOG_FILE_NAME,
                                                  GetTimeForFilename());
            WriteServerHeader();
        }

        /// <summary>
        /// Creates the client log and writes its header.
        /// </summary>
        static void CreateClientLog()
        {
            CleanLogDirectory( ClientLogFilePath );

            _TalbezoClientLogFileName = string.Format("{0}-{1}.log",
                                                  TALBEZO_CLIENT_LOG_FILE_NAME,
                                                  GetTimeForFilename());
            WriteClientHeader();
        }

        static void CleanLogDirectory( string directoryPath )
        {
            DirectoryInfo DirecInfo = new DirectoryInfo( directoryPath );
            FileInfo[] FileInformation = DirecInfo.GetFiles( "*.log" );

            // A file is deleted when now minus its creation time, both in UTC, exceeds the limit.
            // With a limit of 60, a file created 61 minutes ago is deleted and one created 59
            // minutes ago is kept.
            var LogFilesToBeDeleted = FileInformation.Where(file => DateTime.UtcNow - file.CreationTimeUtc > TimeSpan.FromMinutes(MaxLogFileAgeMinutes));
            foreach (FileInfo file in LogFilesToBeDeleted)
            {
                file.Delete();
            }
        }

        static void WriteServerHeader()
        {
            string time = GetTime();
            WriteHeaderLine( LogType.GALDATOR, "-------------------------------------------------------------------------------------", "");
            WriteHeaderLine( LogType.GALDATOR, "--", "");
            WriteHeaderLine( LogType.GALDATOR, "-- GaldaTor Server Log", "");
            WriteHeaderLine( LogType.GALDATOR, "-- Time: ", GetTime());
            WriteHeaderLine( LogType.GALDATOR, "--", "");
            WriteHeaderLine( LogType.GALDATOR, "-------------------------------------------------------------------------------------", "");
            WriteHeaderLine( LogType.GALDATOR, "","");
        }

        static void WriteClientHeader()
        {
            WriteHeaderLine( LogType.CUSTOMER_SITE, "-------------------------------------------------------------------------------------", "");
            WriteHeaderLine( LogType.CUSTOMER_SITE, "--", "");
            WriteHeaderLine(LogType.CUSTOMER_SITE, "-- GaldaTor Client Log", "");
            WriteHeaderLine(LogType.CUSTOMER_SITE, "-- Time: ", GetTime());
            WriteHeaderLine( LogType.CUSTOMER_SITE, "--", "");
            WriteHeaderLine( LogType.CUSTOMER_SITE, "-------------------------------------------------------------------------------------", "");
            WriteHeaderLine( LogType.CUSTOMER_SITE, "" );
        }

        static string GetTimeForFilename()
        {
            // DateTime.Now.ToString() follows the current culture. Colons and slashes become dots
            // to make a legal file name, so 10:05:07 becomes 10.05.07; other separators are left
            // as they are.
            string retVal = GetTime().Replace(':', '.');
            retVal = retVal.Replace("/", ".");
            return retVal;
        }
        static string GetTime()
        {
            return DateTime.Now.ToString();
        }
        static void WriteHeaderLine( LogType LogType, string Part1, string Part2="" )
        {
            // Header lines use LEVEL_HEADER, so they bypass the LogLevel filter and carry no time
            // stamp.
            LogFile( LogFilter.LEVEL_HEADER, Part1, Part2, LogType );
        }


        /// <summary>
        /// LogFile log to file only
        /// </summary>
        /// <param name="Level">LogFilter - specifies the message level</param>
        /// <param name="MessagePart_1">string - first part of the message to be logged</param>
        /// <param name="MessagePart_2">string - second part of the message to be logged</param>
        /// <param name="LogType">LogClass.LogType - to which server? client or server</param>
        public static void LogFile(LogFilter Level, string MessagePart_1, string MessagePart_2, LogType LogType = LogType.CUSTOMER_SITE)
        {
            // No logging allowed
            if (Level == LogFilter.LEVEL_0)
            {
                return;
            }

            if ((Level <= LogLevel) || (Level == LogFilter.LEVEL_HEADER))
            {
                string Date = "";
                // add date only if not a header
                if (Level != LogFilter.LEVEL_HEADER)
                {
                    Date = String.Format("[{0}]   ", DateTime.Now.ToString());
                }

                // A normal entry is the bracketed time, four spaces, part one, a space and part
                // two. Headers start with a single space because Date is empty. The line end is
                // written by a separate Trace call.
                System.String LogString = String.Format("{0} {1} {2}", Date, MessagePart_1, MessagePart_2);

                Trace.Write(LogString);
                Trace.Write("\r\n");
            }
        }

    }


}
