using System;
using System.IO;

namespace AlvoFen
{
    /// <summary>
    /// The connection GaldaTor hands over when it launches the terminal: section [AlvoFen] of the INI
    /// file named by the first command-line argument, else AlvoFen.ini beside AlvoFen.exe.
    /// </summary>
    public class AppArguments
    {
        const string CONFIG_FILE_NAME = "AlvoFen.ini";
        const string SECTION = "AlvoFen";

        /// <summary>
        /// NONE stands for an absent or unknown TYPE, which TargetConnect does not connect.
        /// </summary>
        public enum TargetType
        {
            NONE,
            NSP,
            SER,
            MOD
        }

        private GaldaTor.ApplicationSettings _Settings = new GaldaTor.ApplicationSettings();

        public TargetType TYPE { get; private set; }
        public String IP { get; private set; }
        public int PORT { get; private set; }
        public int COM { get; private set; }
        public int BAUD { get; private set; }
        public String PHONE { get; private set; }
        public int CODE { get; private set; }
        public int DELAY { get; private set; }
        public bool AUTOATTENDANT { get; private set; }
        public String PWOD { get; private set; }

        public void Initialize()
        {
            string[] Args = Environment.GetCommandLineArgs();
            string FilePathName = (Args.Length > 1) ? Args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG_FILE_NAME);
            _Settings.SetFilePathName(FilePathName);

            TargetType Type;
            Enum.TryParse(_Settings.ReadValue(SECTION, "TYPE"), out Type);
            TYPE = Type;

            IP = _Settings.ReadValue(SECTION, "IP");
            PORT = ReadNumber("PORT");
            COM = ReadNumber("COM");
            BAUD = ReadNumber("BAUD");
            PHONE = _Settings.ReadValue(SECTION, "PHONE");
            CODE = ReadNumber("CODE");
            DELAY = ReadNumber("DELAY");
            AUTOATTENDANT = String.Compare(_Settings.ReadValue(SECTION, "AUTOATTENDANT"), "true", true) == 0;
            PWOD = _Settings.ReadValue(SECTION, "PWOD");
        }

        /// <summary>
        /// An absent key reads as 0.
        /// </summary>
        private int ReadNumber(string Key)
        {
            int Value;
            int.TryParse(_Settings.ReadValue(SECTION, Key), out Value);
            return Value;
        }
    }
}
