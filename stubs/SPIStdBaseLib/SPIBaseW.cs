// Stand-in for the maker's Windows base library SPIStdBaseWLib, which is not part of this project.
// There are no mapped drives and no Windows event log here: paths stay as given, events go to standard error.
using System;
using System.Diagnostics;
using SPIStdBaseLib;

namespace SPIStdBaseWLib
{
    public class SPIBaseW : IDisposable
    {
        private readonly SPIBase cSPI;

        public SPIBaseW(SPIBase cSPI)
        {
            this.cSPI = cSPI;
        }

        public string SPI_UNCPath(string Path) => Path;

        public void SPI_LogEvent(string Msg, EventLogEntryType EntryType, int EventId)
        {
            cSPI.cSPILog.InsertMsg(EntryType + " event: " + Msg);
            Console.Error.WriteLine(EntryType + " (" + EventId + "): " + Msg);
        }

        public void Dispose()
        {
        }
    }
}
