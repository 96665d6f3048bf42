/*
 * Exposes a command's length, type strings, name and arguments by index.
 */
using System;

namespace GaldaTor
{
    public interface IWespCommand
    {
        Int32 GetLength();
        String ReportType();
        String CommandType();
        String Name();
        String Argument(Int32 ArgNum);
    }
}
