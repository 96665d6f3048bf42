/*
 * Declares string settings read and written by section and key, with a settable backing file.
 */
using System;
using System.Windows;

namespace GaldaTor
{
    interface IApplicationSettings
    {
        String ReadValue(String Section, String Key);
        void WriteValue(String Section, String Key, String Value);
        void SetFilePathName(String FilePathName);
    }
}
