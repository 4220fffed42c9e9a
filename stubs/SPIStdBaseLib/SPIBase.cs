// Stand-in for the maker's base library SPIStdBaseLib, which is not part of this project:
// only the members that SPIDBLib calls, written from those calls.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.VisualBasic;

namespace SPIStdBaseLib
{
    public class SPIBase
    {
        public enum EventSeverity { Error = 1 }

        public static readonly DateTime DateZero = default(DateTime);            // The empty date.
        public static readonly DateTime DBDateZero = new DateTime(1900, 1, 1);   // The database's zero date.

        public static string Mid(string Str, int Start, int Length) => Strings.Mid(Str, Start, Length);
        public static string Right(string Str, int Length) => Strings.Right(Str, Length);

        public SPILog cSPILog { get; } = new SPILog();
        public int SPIErr_Number { get; private set; }
        internal Exception SPIErr_Exception { get; private set; }

        [ThreadStatic] private static int CallDepth;

        public string SPI_BackslashAtEnd(string Path, string Separator) => Path.EndsWith(Separator) ? Path : Path + Separator;

        public string SPI_GetDirFromPath(string Path, bool WithSeparator)
        {
            int I = Math.Max(Path.LastIndexOf('\\'), Path.LastIndexOf('/'));
            return I < 0 ? "" : Path.Substring(0, WithSeparator ? I + 1 : I);
        }

        // Call trace: each entry goes to the log, indented by depth; the handle ends it in SPIExit (0: never entered).
        public int SPIEnter(string Name)
        {
            cSPILog.InsertMsg(new string(' ', CallDepth) + "> " + Name);
            return ++CallDepth;
        }

        public void SPIExit(int Handle)
        {
            if (Handle > 0)
                CallDepth = Handle - 1;
        }

        // Records the error (number and exception) and logs it. The flags and numbers between the text and the severity
        // belong to the maker's library; this stand-in takes them and does not use them.
        public void SPI_ErrAttach(int ErrNumber, string ErrText, bool Option1 = false, int Option2 = -1, bool Option3 = false,
            EventSeverity Severity = EventSeverity.Error, int Option4 = 0, Exception Err = null)
        {
            SPIErr_Number = ErrNumber;
            SPIErr_Exception = Err;
            cSPILog.InsertMsg("Error " + ErrNumber + ": " + ErrText + (Err == null ? "" : " " + Err.Message));
        }

        public void SPI_SleepRandom(int MinMs, int MaxMs) => Thread.Sleep(Random.Shared.Next(MinMs, MaxMs + 1));

        public string SPI_StringFromObj(object Value) =>
            Value == null || Value is DBNull ? "" : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    // The log: active when a file is named; each message goes to its end with the time.
    public class SPILog
    {
        public string LogFile { get; set; }
        public bool LogIsActive => !string.IsNullOrEmpty(LogFile);

        public void InsertMsg(string Msg)
        {
            if (LogIsActive)
                lock (this)
                    File.AppendAllText(LogFile, DateTime.Now.ToString("s") + " " + Msg + Environment.NewLine);
        }
    }

    public class SPIException : Exception
    {
        public int ErrNumber { get; }

        public SPIException(int ErrNumber, string Message, Exception Inner = null) : base(Message, Inner)
        {
            this.ErrNumber = ErrNumber;
        }
    }
}
