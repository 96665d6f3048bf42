using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using TalbezoLogger;

namespace GaldaTor
{
    /// <summary>
    /// This class is used to load the settings for the GaldaTor to run as defined by the TALBEZO Client
    /// </summary>
    public class ClientSettings
    {
        #region Constants

        /// <summary>
        /// Every getter reads from this fixed absolute path, not from a path relative to the
        /// executable.
        /// </summary>
        const string TalbezoSettingsFilePathName = @"C:\TALBEZO\SystemManager\www\app\config\TalbezoSettings.xml";

        #endregion

        #region Class Variables

        private XmlDocument xmlDoc;

        #endregion
     
        #region Load Configuration Data

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ClientSettings()
        {
        }
        
         /// <summary>
         /// Called at the start of every getter, so the file is parsed again on each call and an
         /// edit to it is seen by the next call.
         /// </summary>
         private void LoadXmlDocument()
        {
            // Create and load the XML document
            xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(TalbezoSettingsFilePathName);
        }
     

        #endregion



        #region Get Configuration Parameters

        /// <summary>
        /// Get the Serial Port Settings defined by the TALBEZO Client
        /// </summary>
        /// <param name="SerialBaudRate">Integer specifying the baud rate (e.g. 19200)</param>
        /// <param name="SerialComPort">(e.g. 3 for COM3)</param>
        public void GetSerialPortSettingsFromClient(out int SerialBaudRate, out int SerialComPort)
        {
            // Every getter follows the same pattern: log the method name, assert in DEBUG builds
            // only, then rethrow so the caller gets the original exception.
            try
            {
                LoadXmlDocument();

                // Get each value from XmlDocument
                GetValueFromElementPath(out SerialBaudRate, xmlDoc, @"/TalbezoSettings/SiteSettings/SerialData", "SerialBaudRate");
                GetValueFromElementPath(out SerialComPort, xmlDoc, @"/TalbezoSettings/SiteSettings/SerialData", "SerialCommPort");
            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }
        }

        /// <summary>
        /// Get the Modem Port Settings defined by the TALBEZO Client
        /// </summary>
        /// <param name="SerialBaudRate">Integer specifying the baud rate (e.g. 19200)</param>
        /// <param name="SerialComPort">(e.g. 3 for COM3)</param>
        public void GetModemPortSettingsFromClient(out int SerialBaudRate, out int SerialComPort)
        {
            try
            {
                LoadXmlDocument();

                // Get each value from XmlDocument
                String strSerialBaudRate = "";
                String strSerialComPort = "";
                GetValueFromElementPath(out strSerialBaudRate, xmlDoc, @"/TalbezoSettings/SiteSettings/ModemData", "SerialBaudRate");
                GetValueFromElementPath(out strSerialComPort, xmlDoc, @"/TalbezoSettings/SiteSettings/ModemData", "SerialCommPort");

                // An empty element means the setting is absent. -1 is the sentinel for both
                // values.
                if (strSerialBaudRate != "")
                    SerialBaudRate = Int32.Parse(strSerialBaudRate);
                else
                    SerialBaudRate = -1;  // WifiD Boards do not support a baud rate, so we'll set the baud rate to -1. Using 0 doesn't work because 0 indicates Slew Range Baud rates.

                if (strSerialComPort != "")
                    SerialComPort = Int32.Parse(strSerialComPort);
                else
                    SerialComPort = -1;


            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }

           
        }

        /// <summary>
        /// Get the Modem Settings defined by the TALBEZO Client
        /// </summary>
        /// <param name="PhoneNumber">The phone number that the GaldaTor should use (e.g. 5550100)</param>
        /// <param name="AccessCode">Validation code</param>
        /// <param name="AccessDelay">Delay inserted prior to modem dialing</param>
        public void GetModemSettingsFromClient(out string PhoneNumber, out string AccessCode, out int AccessDelay, out bool AutoAttendantAnswer)
        {
            try
            {
                String strAccessDelay = "";
                String strAutoAttendantAnswer = "";
                LoadXmlDocument();

                // Get each value from XmlDocument
                GetValueFromElementPath(out PhoneNumber, xmlDoc, @"/TalbezoSettings/SiteSettings/ModemData", "ModemPhoneNumber");
                GetValueFromElementPath(out AccessCode, xmlDoc, @"/TalbezoSettings/SiteSettings/ModemData", "ModemSystemAccessCode");   
                GetValueFromElementPath(out strAccessDelay, xmlDoc, @"/TalbezoSettings/SiteSettings/ModemData", "ModemAccessDelay");
                GetValueFromElementPath(out strAutoAttendantAnswer, xmlDoc, @"/TalbezoSettings/SiteSettings/ModemData", "ModemAutoAttendantAnswer");

                // Only the exact lowercase text "true" gives true. "True", "TRUE" or "1" all give
                // false.
                AutoAttendantAnswer = (strAutoAttendantAnswer == "true") ? true : false;
                // Convert.ToInt16 throws FormatException on "" and OverflowException outside
                // -32768..32767, even though the out parameter is an int.
                AccessDelay = Convert.ToInt16( strAccessDelay );            

            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }
        }

        /// <summary>
        /// Get the File Path defined by the TALBEZO Client
        /// </summary>
        /// <param name="DataFilePath">Path name where the GaldaTor should read/save files (e.g. .\GaldaTor\Data\)</param>
        public void GetDataFilePathFromClient(out string DataFilePath)
        {
            try
            {
                LoadXmlDocument();

                GetValueFromElementPath(out DataFilePath, xmlDoc, @"/TalbezoSettings/GaldaTor", "DATA_FILE_PATH");

            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }

        }

        /// <summary>
        /// Get the Temp File Path defined by the TALBEZO Client
        /// </summary>
        /// <param name="TempFilePath">Path name where the GaldaTor should keep temporary files, ending with a backslash</param>
        public void GetTempFilePathFromClient(out string TempFilePath)
        {
            try
            {
                LoadXmlDocument();

                GetValueFromElementPath(out TempFilePath, xmlDoc, @"/TalbezoSettings/GaldaTor", "TEMP_FILE_PATH");

                // The backslash is always appended. "C:\Temp" becomes "C:\Temp\", a value already
                // ending in "\" gets a second one, and an empty value becomes "\".
                TempFilePath = TempFilePath + @"\";
            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }

        }

        /// <summary>
        /// Get the type of connection for this site. Valid values are Leased or Modem
        /// </summary>
        /// <param name="ConnectionType"></param>
        public void GetConnectionTypeFromClient(out String ConnectionType)
        {
            try
            {
                LoadXmlDocument();

                GetValueFromElementPath(out ConnectionType, xmlDoc, @"/TalbezoSettings/SiteSettings", "ConnectionType");

            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }

        }


        /// <summary>
        /// Get the NSP Network Settings defined by the TALBEZO Client
        /// </summary>
        /// <param name="NetworkIpAddress">IP address of the remote server (e.g. 203.0.113.1).</param>
        /// <param name="NetworkPortNumber">IP Port number to connect with NSP (e.g. 5002)</param>
        public void GetNspPortSettingsFromClient(out string NetworkIpAddress, out int NetworkPortNumber)
        {
            try
            {
                LoadXmlDocument();
                // Get each value from XmlDocument

                GetValueFromElementPath(out NetworkIpAddress, xmlDoc, @"/TalbezoSettings/SiteSettings/NetworkData", "NetworkIpAddress");
                GetValueFromElementPath(out NetworkPortNumber, xmlDoc, @"/TalbezoSettings/SiteSettings/NetworkData", "NetworkPortNumber");


            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }
        }

        // Port Number to communicate with the TALBEZO Client software
        public void GetGaldaTorPortSettings(out int GaldaTorPortNumber)
        {
            try
            {
                LoadXmlDocument();
                GetValueFromElementPath(out GaldaTorPortNumber, xmlDoc, @"/TalbezoSettings/GaldaTor", "GALDATOR_PORT");
            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }
        }

        /// <summary>
        /// Get the value for the 'Show' property
        /// </summary>
        /// <param name="Value"></param>
        public void GetShowServerWindow(out String Value)
        {
            try
            {
                LoadXmlDocument();

                GetValueFromElementPath(out Value, xmlDoc, @"/TalbezoSettings/GaldaTor", "SHOW");

            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }

        }

        /// <summary>
        /// Get the Value for the 'Sound' property
        /// </summary>
        public void GetEnableSound(out String Value)
        {
            try
            {
                LoadXmlDocument();

                GetValueFromElementPath(out Value, xmlDoc, @"/TalbezoSettings/GaldaTor", "SOUND");
            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }
        }

        /// <summary>
        /// The path must match exactly one node. Zero or several matches leave Value as "" and
        /// assert in DEBUG builds. The paths start with "/", so they are evaluated from the
        /// document root and the root element must be TalbezoSettings.
        /// </summary>
        private static void GetValueFromElementPath(out string Value, XmlDocument xmlDoc, string ElementPath, string Element)
        {
            //Read the data from the sections
            XmlNodeList NodeList = xmlDoc.DocumentElement.SelectNodes(ElementPath);
            Value = "";
            if (NodeList.Count == 1)
            {
                // Runs exactly once, since Count is 1 here.
                foreach (XmlNode node in NodeList)
                {
                    GetElementValue(out Value, node, Element);
                }
            }
            else
            {
                Debug.Assert(false, "Incorrect node count.  Count: ", NodeList.Count.ToString());
            }
        }
        /// <summary>
        /// Int32.Parse accepts surrounding whitespace (" 5002 " gives 5002) but throws
        /// FormatException on "" and OverflowException beyond Int32 range.
        /// </summary>
        private static void GetValueFromElementPath(out int value, XmlDocument xmlDoc, string ElementPath, string Element)
        {
        	string strValue = "";
            GetValueFromElementPath(out strValue, xmlDoc, ElementPath, Element);
            value = Int32.Parse(strValue);
        }
        /// <summary>
        /// Takes the first child with this name and ignores any later duplicates. On a missing
        /// element it returns false with value "". The string callers above do not check the
        /// result, so for them a missing element reads as "".
        /// </summary>
        private static Boolean GetElementValue(out string value, XmlNode node, string ElementName)
        {
            XmlNode element = node.SelectSingleNode(ElementName);
            value = "";
            if (element != null)
            {
                value = element.InnerText;
                return true;
            }
            else
            {
                Debug.Assert(false, ElementName, " element not available");
                return false;
            }
        }

        /// <summary>
        /// Leaves value at 0 when the element is missing. A present element that is not numeric
        /// still throws from Int32.Parse.
        /// </summary>
        private static Boolean GetElementValue(out int value, XmlNode node, string ElementName)
        {
            string strValue = "";
            value = 0;
            Boolean Ret = GetElementValue(out strValue, node, ElementName);
            if (Ret)
            {
                value = Int32.Parse(strValue);
            }
            return Ret;

        }

		/// <summary>
        /// Get the value for the 'LoggingLevel' property
        /// </summary>
        /// <param name="Value"></param>
        public void GetLoggingLevel(out String Value)
        {
            try
            {
                LoadXmlDocument();

                GetValueFromElementPath(out Value, xmlDoc, @"/TalbezoSettings/GaldaTor", "LOGGING_LEVEL");

            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }

        }

        /// <summary>
        /// Get the Logging File Path from the TALBEZO Client
        /// </summary>
        /// <param name="DataFilePath"></param>
        public void GetLoggingClientFilePathFromClient(out string DataFilePath)
        {
            try
            {
                LoadXmlDocument();

                GetValueFromElementPath(out DataFilePath, xmlDoc, @"/TalbezoSettings/GaldaTor", "LOGGING_CLIENT_FILE_PATH");

            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }

        }
        /// <summary>
        /// Get the server's Logging File Path from the TALBEZO Client
        /// </summary>
        /// <param name="DataFilePath"></param>
        public void GetLoggingServerFilePathFromClient(out string DataFilePath)
        {
            try
            {
                LoadXmlDocument();

                GetValueFromElementPath(out DataFilePath, xmlDoc, @"/TalbezoSettings/GaldaTor", "LOGGING_SERVER_FILE_PATH");

            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }
        }

        /// <summary>
        /// Get the maximum allowable life of a log file from the TALBEZO Client
        /// </summary>
        /// <returns>max age in mins</returns>
        public uint GetMaxLogAge()
        {
            try
            {
                LoadXmlDocument();
                
                string strMaxAge = "";
                GetValueFromElementPath(out strMaxAge, xmlDoc, @"/TalbezoSettings/GaldaTor", "LOGGING_MAX_AGE_MINUTES");
                // "" throws FormatException and a negative number throws OverflowException. The
                // value is in minutes.
                return Convert.ToUInt32(strMaxAge);
            }
            catch (Exception ProcessException)
            {
                LogException(MethodBase.GetCurrentMethod().Name);
                Debug.Assert(false, "Exception occurred while reading TalbezoSettings.xml", ProcessException.Message);
                throw;
            }
        }
        #endregion


        /// <summary>
        /// Logs any caught exception.
        /// </summary>
        void LogException(String MethodName)
        {
            String ErrorString;
            // GetCurrentMethod here returns LogException itself, so DeclaringType is
            // ClientSettings. The failing getter's name arrives through MethodName, giving for
            // example "!!! Error - ClientSettings Exception: GetMaxLogAge".
            ErrorString = String.Format("!!! Error - {0} Exception: ", MethodBase.GetCurrentMethod().DeclaringType.Name);
            LogClass.LogFile(LogClass.LogFilter.LEVEL_1, ErrorString, MethodName, LogClass.LogType.CUSTOMER_SITE);
        }
    }
}
