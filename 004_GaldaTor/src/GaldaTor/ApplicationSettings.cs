using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace GaldaTor
{
    /// <summary>
    /// Reads and writes an INI file through the Win32 profile APIs. SetFilePathName must be called
    /// first, because every call passes _FilePathName straight through. A path without a directory
    /// is looked up by Windows in the Windows directory.
    /// </summary>
    public class ApplicationSettings : IApplicationSettings
    {
        #region Class Variables
        public String _FilePathName;
        #endregion

        #region Imported 'C++' Dlls


        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        static extern long WritePrivateProfileString(String section,
           String key, String val, String filePath);
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        static extern int GetPrivateProfileString(String section,
                 String key, String def, System.Text.StringBuilder retVal,
            int size, String filePath);


        #endregion
       
     
        /**
          * Changes the INI file path.
          * param FilePathName
        */
        public void SetFilePathName(String FilePathName)
        {
            _FilePathName = FilePathName;

        }

        /**
          * Writes the INI File.
          * param section - Section to write to
          * param key - Key Name
          * param value - value for key
        */
        public void WriteValue(String Section, String Key, String Value)
        {
            // Passing a null Value deletes the key, and passing a null Key deletes the whole
            // section, per the Win32 API.
            WritePrivateProfileString(Section, Key, Value, _FilePathName);
        }

        /**
        * Reads the INI File.
        * param section - Section to read from
        * param key - Key Name
        * return value for the specified key
        */
        public String ReadValue(String Section, String Key)
        {
            // The buffer holds 254 characters plus the terminator, so longer values come back
            // truncated. A missing section or key yields the "" default.
            int Size = 255;
            System.Text.StringBuilder temp = new System.Text.StringBuilder(Size);
            int i = GetPrivateProfileString(Section, Key, "", temp, Size, _FilePathName);
            return temp.ToString();
        }
    }
}
