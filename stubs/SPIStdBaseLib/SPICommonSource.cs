// Stand-in for the maker's shared source SPICommonSource, which is not part of this project.
// Its message table is not here either: SPI_Msg names the message's number and gives no wording.
using System;

namespace SPIStdBaseLib
{
    public static class SPICommonSource
    {
        public static readonly SPIBase cSPI = new SPIBase();

        // Attaches an exception to cSPI unless it is the one attached last.
        public static void SPI_AssertErrAttach(Exception Err)
        {
            if (!ReferenceEquals(cSPI.SPIErr_Exception, Err))
                cSPI.SPI_ErrAttach(Err is SPIException SErr ? SErr.ErrNumber : Err.HResult, Err.Message, Err: Err);
        }

        public static string SPI_Msg(int MsgNumber) => "[SPI_Msg " + MsgNumber + "]";
    }
}
