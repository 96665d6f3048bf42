using System;
using System.Diagnostics;

namespace GaldaTor
{
    /// <summary>
    /// Parses a space-separated command line of the form "COMMAND_TYPE COMMAND_NAME REPLY_TYPE
    /// ARGUMENT...".
    /// </summary>
    public class WespCommand : IWespCommand
    {
        private const int  ARGUMENT_OFFSET = 3;
        private string[] CommandComponents;
        private int Length;
        public WespCommand(string WespCommand)                                  //  "COMMAND_TYPE    COMMAND_NAME   REPLY_TYPE  ARGUMENT"
        {
            // Split(' ') keeps empty entries, so a doubled space shifts every later field by one.
            // An empty string still gives one empty component, so Length is at least 1.
            CommandComponents = WespCommand.Split(' ');                         //  Split at the space chars into string[]
            Length = CommandComponents.GetLength(0);
        }
        private string GetComponent(int Index)
        {
            // An out-of-range index asserts in Debug builds and yields string.Empty in Release.
            if (Length > Index)                                                 //  Make sure we're not out of range.
                return CommandComponents[Index];                                //  return the component we're looking for
            else
            {
                Debug.Assert(false);
                return string.Empty;
            }
        }
        public int GetLength()
        {
            return Length;
        }
        public string ReportType()
        {
            return GetComponent(2);                                             //  "REPLY_TYPE"    Index is a 0 based value.
        }
        public string CommandType()
        {
            return GetComponent(0);                                             //  "COMMAND_TYPE"  Index is a 0 based value.
        }
        public string Name()
        {
            return GetComponent(1);                                             //  "COMMAND_NAME"  Index is a 0 based value.
        }
        public string Argument(int ArgNum)
        {
            // ArgNum 0 maps to index 3, the first field after REPLY_TYPE. For "A B C D E",
            // Argument(0) is "D" and Argument(1) is "E".
            int EndArg = ARGUMENT_OFFSET + ArgNum;                              //  "ARGUMENT": These have an index based on command and argument number
            if (EndArg < Length && ArgNum >= 0)
                return GetComponent(EndArg);                                    //  Return the Arg
            else
            {
                Debug.Assert(false);
                return string.Empty;                                            //  Should Never Happen
            }
        }
    }
}
