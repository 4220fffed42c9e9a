/*
 * Wraps one database connection that is either SQL Server, through SqlConnection, or Jet, through
 * OleDbConnection, and adapts SQL text and limits to whichever engine is active. OpenDatabase
 * opens the connection with retry loops specific to each engine. It records the server's major
 * version in m_SqlVersionNum, which IsSqlServer2005, the MaxTextLength indexer and
 * get_MaxTextLengthNum then read, so their answers only settle after a successful open.
 * FormatSQLCommands, SQLDateTime and the LIKE helpers rewrite caller SQL into the active dialect.
 * OpenDatabase and the statement cache take the shared LockAdoNet mutex and release it in finally,
 * so they serialize against each other across threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SPIStdBaseLib;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using SPIStdBaseWLib;
using System.Diagnostics;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Data.OleDb;
using System.Transactions;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
namespace SPIDBLib
{
    public partial class SPIAdoNet : IDisposable
    {
        /// <summary>
        /// Folder where lock files live. On SQL Server it is the LockFolder control value, falling
        /// back to DBInfoFolder, with a trailing backslash enforced. On Jet it is the directory of
        /// the database file, taken from its UNC form.
        /// </summary>
        public string LockPath
        {
            get
            {
                string Path;
                if (m_SQLServer)
                {
                    Path = this.DBInfoFolder;
                    Path = SPICommonSource.cSPI.SPI_BackslashAtEnd(ControlValueGet("LockFolder", Path), "\\");
                    // The folder is created on demand. A creation failure is only attached as an
                    // error and not thrown, so the path is still returned even though it may not
                    // exist.
                    if (!Directory.Exists(Path))
                    {
                        try
                        {
                            Directory.CreateDirectory(Path);
                        }
                        catch (Exception Err)
                        {
                            SPICommonSource.SPI_AssertErrAttach(Err);
                        }
                    }
                }
                else
                {
                    using (var cSPIBaseW = new SPIBaseW(SPICommonSource.cSPI))
                        Path = SPICommonSource.cSPI.SPI_GetDirFromPath(cSPIBaseW.SPI_UNCPath(this.m_JetPath), true);
                }
                return Path;
            }
        }

        /// <summary>
        /// True only when a Jet path is set and the SQL Server flag is off. An empty m_JetPath
        /// gives false even when the SQL Server flag is also off.
        /// </summary>
        public bool IsJet
        {
            get
            {
                return Strings.Len(m_JetPath) > 0 && m_SQLServer == false;
            }
        }

        public bool IsSqlServer
        {
            get
            {
                return m_SQLServer;
            }
        }
        /// <summary>
        /// m_SqlVersionNum holds the major version parsed in OpenDatabase: 9 or higher passes, 8 is
        /// the fallback when parsing fails, and 0 is set for Jet. Before any open it keeps whatever
        /// value it started with.
        /// </summary>
        public bool IsSqlServer2005
        {
            get
            {
                return m_SqlVersionNum >= 9;
            }
        }
        /// <summary>
        /// Text-column length as a string. On version 9 or higher it gives "Max", or "400" for an
        /// index. On older SQL Server it gives "2000", or "400" for an index. Jet gives "255"
        /// whatever AsIndex is. The version test comes first, and Jet sets the version to 0, so Jet
        /// always falls through to the last branch.
        /// </summary>
        [IndexerName("MaxTextLength")]
        public string this[bool AsIndex = false]
        {
            get
            {
                string Result;
                if (m_SqlVersionNum >= 9)
                {
                    if (AsIndex)
                        Result = "400";
                    else
                        Result = "Max";
                }
                else if (m_SQLServer)
                {
                    if (AsIndex)
                        Result = "400";
                    else
                        Result = "2000";
                }
                else
                    Result = "255";
                return Result;
            }
        }
        /// <summary>
        /// Numeric twin of the MaxTextLength indexer with the same branch order. Where the string
        /// form returns "Max", this returns 4000, since it has to produce a number.
        /// </summary>
        public int get_MaxTextLengthNum(bool AsIndex = false)
        {
            int Result;
            if (m_SqlVersionNum >= 9)
            {
                if (AsIndex)
                    Result = 400;
                else
                    Result = 4000;
            }
            else if (m_SQLServer)
            {
                if (AsIndex)
                    Result = 400;
                else
                    Result = 2000;
            }
            else
                Result = 255;
            return Result;
        }
        /// <summary>
        /// Opens the SQL Server or Jet connection and returns 0 on success. On failure it returns
        /// an error code, or rethrows when RaiseError is true. DBOpened is set true only right
        /// after Open succeeds. LockAdoNet is held for the whole call, retries and sleeps included,
        /// so other locking calls wait until it finishes.
        /// </summary>
        public int OpenDatabase([Optional, DefaultParameterValue("")] string ConnectionString, [Optional, DefaultParameterValue(false)] ref bool DBOpened, bool RaiseError = true)
        {
            // 5 * 60 * 1000 = 300000. GetTickCount() is compared against this value to decide
            // whether certain SQL errors may still be retried.
            const int kOPEN_TIMEOUT_MS = 5 * 60 * 1000;  // Wait until 5 minutes, before treating timeouts like errors. Should cover the database _Compact/_CreateDB/_Backup times.
            int PT = 0;
            // 1010 is the default failure code. It is replaced by SPIErr_Number or the exception's
            // number whenever those are non-zero.
            int Result = 1010;
            try 
            {
                // The early return for a missing connection string still passes through finally,
                // so the mutex is always released.
                this.LockAdoNet.WaitOne();
                PT = SPICommonSource.cSPI.SPIEnter("SPIAdoNet.OpenDatabase");

                DBOpened = false;
                bool Retry = false;
                // An empty argument falls back to the stored m_DBConnString. When that is empty
                // too, an error is attached and the code is returned without throwing, whatever
                // RaiseError is.
                if (Strings.Len(ConnectionString) == 0)
                {
                    ConnectionString = m_DBConnString;
                    if (Strings.Len(ConnectionString) == 0)
                    {
                        SPICommonSource.cSPI.SPI_ErrAttach(1010, SPICommonSource.SPI_Msg(2933));
                        if (SPICommonSource.cSPI.SPIErr_Number != 0)
                            Result = SPICommonSource.cSPI.SPIErr_Number;
                        return Result;
                    }
                }
                if (m_SQLServer)
                {
                    // The SQL Server retry window is four minutes of wall-clock time. Retries also
                    // need the GetTickCount condition below, so both limits apply.
                    DateTime WhenToGiveUp = DateTime.UtcNow.AddMinutes(4);
                    do
                    {
                        try
                        {
                            Retry = false;   // Assume we don't want to retry, unless an exception occurs.
                            // A connection that is already open counts as success. continue jumps
                            // to the loop test, Retry is false there, so the loop exits and the
                            // success steps below still run. DBOpenCount therefore increments
                            // again for an already-open connection.
                            if (this.SQLDBConnection == null)
                            {
                                this.SQLDBConnection = new SqlConnection();
                            }
                            else if (this.SQLDBConnection.State == System.Data.ConnectionState.Open)
                            {
                                Result = 0;
                                SPICommonSource.cSPI.cSPILog.InsertMsg("SQLDBConnection already open.");
                                continue;
                            }
                            // Add this parm here instead of modifying the general SQL string in every library that uses this lib.
                            // 20 or 30 sec has be identified as a problem when still using the old Gemini DSL modem.  Jan 24 2018.
                            if (!(ConnectionString.ToLower().Contains("connecttimeout") || ConnectionString.ToLower().Contains("connect timeout") || ConnectionString.ToLower().Contains("connection timeout")))
                            {
                                if (!ConnectionString.EndsWith(";"))
                                    ConnectionString += ";";
                                // Explicit 120 second value in case of timeout concerns in the future.
                                ConnectionString += "Connection Timeout=120;";
                            }
                            this.SQLDBConnection.ConnectionString = ConnectionString;
                            SPICommonSource.cSPI.cSPILog.InsertMsg("Connecting to SQL database. Connection String=" + DisplayableConnectionString(ConnectionString));
                            this.SQLDBConnection.Open();
                            DBOpened = true;
                            // ServerVersion looks like "major.minor.build". Only the leading
                            // number is kept, so "10.50.1600" gives 10. A non-numeric first part
                            // falls back to 8.
                            var SqlVersionStr = Strings.Split(this.SQLDBConnection.ServerVersion, ".");
                            if (SqlVersionStr.Length > 0 && Information.IsNumeric(SqlVersionStr[0]))
                                m_SqlVersionNum = int.Parse(SqlVersionStr[0]);
                            else
                                m_SqlVersionNum = 8;  // 2000.
                            // m_UseTransactionScope is only ever switched on here. Nothing in this
                            // method resets it to false.
                            if (IsSqlServer2005)
                            {
                                m_UseTransactionScope = true;  // Enable transactions across various connections. Assume any SQL version > SQLServer2005 supports this as well.
                            }

                            break;  // Success.
                        }

                        catch (SqlException Err)
                        {
                            string MessageText = "";
                            int NativeErrNo = 0;
                            // DisplayDataException fills MessageText and NativeErrNo by reference.
                            // Those outputs drive the retry decisions below.
                            string ErrMsg = DisplayDataException(Err, ref MessageText, ref NativeErrNo);
                            if (SPICommonSource.cSPI.cSPILog.LogIsActive)
                                SPICommonSource.cSPI.cSPILog.InsertMsg(ErrMsg);   // Added for messages that were trapped below after a retry succeeded later,
                            bool SupressError = false;
                            var AMsg = SPICommonSource.SPI_Msg(7036);
                            // Native 18456 at class 14 and native 4060 at class 11 are treated as
                            // a failover. They are retried silently while GetTickCount() is below
                            // the five-minute constant.
                            if (NativeErrNo == 18456 && Err.Class == 14 || NativeErrNo == 4060 && Err.Class == 11)
                            {
                                AMsg += SPICommonSource.SPI_Msg(7037);   // "Failover in progress".
                                if (GetTickCount() < kOPEN_TIMEOUT_MS)
                                    SupressError = true;
                            }

                            // Class 20 and above is retried under the same tick limit. In both
                            // cases a retry happens only before WhenToGiveUp, after a random pause
                            // between 1000 and 3000. The same SqlConnection object is reused on
                            // the next pass.
                            if (Err.Class >= 20 && GetTickCount() < kOPEN_TIMEOUT_MS || SupressError)
                            {
                                if (DateTime.Compare(DateTime.UtcNow, WhenToGiveUp) < 0)
                                {
                                    SPICommonSource.cSPI.SPI_SleepRandom(1000, 3000);
                                    Retry = true;
                                }
                            }
                            // Once the error is no longer retried, severe classes are written to
                            // the event log and passed to SevereDBErrorCallback when one is set.
                            // throw then hands the exception to the outer SqlException handler.
                            if (!Retry)
                            {
                                if (Err.Class >= 20)
                                {
                                    ErrMsg = string.Format(SPICommonSource.SPI_Msg(7038), this.DatabasePath) + Environment.NewLine + ErrMsg;
                                    using (SPIBaseW objBaseW = new SPIBaseW(SPICommonSource.cSPI))
                                        objBaseW.SPI_LogEvent(ErrMsg, EventLogEntryType.Error, 0);
                                    if (this.SevereDBErrorCallback != null)
                                        this.SevereDBErrorCallback(ErrMsg);
                                }
                                throw;
                            }
                        }
                    }
                    while (Retry);
                }
                else   // Jet
                {
                    // Jet gets a 60-second retry window and no tick-count condition.
                    var WhenToGiveUp = DateTime.UtcNow.AddSeconds(60);  // A period of a few seconds generates a fault at the next throw when it's first encountered, so this provides +/-3 sec interval for attempts.
                    // AllowSQLPrepares is cleared for every Jet open.
                    AllowSQLPrepares = false;  // Only SQL Server supports this.
                    do
                    {
                        try
                        {
                            Retry = false;
 
                            if (this.OleDBConnection == null)
                            {
                                this.OleDBConnection = new OleDbConnection();
                            }
                            else if (this.OleDBConnection.State == System.Data.ConnectionState.Open)
                            {
                                Result = 0;
                                SPICommonSource.cSPI.cSPILog.InsertMsg("OleDBConnection already open.");
                                continue;
                            }
                            this.OleDBConnection.ConnectionString = ConnectionString;
                            SPICommonSource.cSPI.cSPILog.InsertMsg("Connecting to Jet database. Connection String=" + DisplayableConnectionString(ConnectionString));
                            this.OleDBConnection.Open();
                            DBOpened = true;
                            // Version 0 makes IsSqlServer2005 false and sends MaxTextLength to its
                            // 255 branch.
                            m_SqlVersionNum = 0;
                            break;  // Success.
                        }

                        catch (OleDbException Err)
                        {
                            string MessageText = "";
                            int NativeErrNo = 0;
                            string ErrMsg = DisplayDataException(Err, ref MessageText, ref NativeErrNo);
                            if (SPICommonSource.cSPI.cSPILog.LogIsActive)
                                SPICommonSource.cSPI.cSPILog.InsertMsg(ErrMsg);   // Added for messages that were trapped below after a retry succeeded later,

                            // Matching is on the message text. On a retry the connection is
                            // disposed and set to null, so the next pass builds a fresh
                            // OleDbConnection.
                            if (ErrMsg.Contains("Unspecified error") && DateTime.Compare(DateTime.UtcNow, WhenToGiveUp) < 0)
                            {
                                // The connect is failing because another workstation is having an Autonumber problem. Retry until we reach our max wait.
                                OleDBConnection.Dispose();
                                OleDBConnection = null;
                                SPICommonSource.cSPI.SPI_SleepRandom(1000, 3000);
                                Retry = true;
                            }
                            // Errors attempting open:  7/20/09 --- 3043 - The path is not a valid path.
                            //                                 .. also  - 3043  the server did not respond. Looks like transient network error.
                            //                                          - 3045  Couldn't use - already in use.
                            //                                          - 3049  Can't open - corrupt
                            //                                          - 3073  Database can't be opened in exclusive mode.
                            //                                          - 3239  Specified network name is no longer available.
                            //                                          - (3734  The expression In Query Is Not supported In the operational version Of Microsoft Jet Or the Microsoft Access Database engine.)
                            else if (MessageText == "3043" || MessageText == "3045" || MessageText == "3049" || MessageText == "3073" || MessageText == "3239" || MessageText == "3734")
                            {
                                if (DateTime.Compare(DateTime.UtcNow, WhenToGiveUp) < 0)
                                {
                                    // Server is probably temporarily unavailable. Retry until we reach our max wait.
                                    OleDBConnection.Dispose();
                                    OleDBConnection = null;
                                    SPICommonSource.cSPI.SPI_SleepRandom(1000, 3000);
                                    Retry = true;
                                }
                                else
                                {
                                    ErrMsg = string.Format(SPICommonSource.SPI_Msg(7038), this.DatabasePath) + Environment.NewLine + ErrMsg;
                                    using (SPIBaseW objBaseW = new SPIBaseW(SPICommonSource.cSPI))
                                        objBaseW.SPI_LogEvent(ErrMsg, EventLogEntryType.Error, 0);
                                    if (this.SevereDBErrorCallback != null)
                                        this.SevereDBErrorCallback(ErrMsg);
                                    throw;
                                }
                            }
                            else
                                throw;
                        }
                    }
                    while (Retry);
                }
                // Only reached after a successful open or an already-open connection. The opening
                // thread's id and name are recorded.
                Result = 0;
                this.DBOpenCount += 1;
                this.m_ConnectionThreadId = Thread.CurrentThread.ManagedThreadId;
                this.m_ConnectionThreadName = Thread.CurrentThread.Name;
            }
            catch (System.Transactions.TransactionManagerCommunicationException Err)
            {
                SPICommonSource.cSPI.SPI_ErrAttach(1010, "Probably a DB Open/Close within a transaction. ", false, -1, false, SPIBase.EventSeverity.Error, 0, Err);
                this.DBOpenFails += 1;
                if (this.SQLDBConnection != null)
                {
                    this.SQLDBConnection.Dispose();
                    this.SQLDBConnection = null;
                }
                if (this.OleDBConnection != null)
                {
                    this.OleDBConnection.Dispose();
                    this.OleDBConnection = null;
                }
                if (SPICommonSource.cSPI.SPIErr_Number != 0)
                    Result = SPICommonSource.cSPI.SPIErr_Number;
                if (RaiseError)
                    throw;
            }
            catch (SPIException Err)
            {
                SPICommonSource.SPI_AssertErrAttach(Err);
                this.DBOpenFails += 1;
                if (this.SQLDBConnection != null)
                {
                    this.SQLDBConnection.Dispose();
                    this.SQLDBConnection = null;
                }
                if (this.OleDBConnection != null)
                {
                    this.OleDBConnection.Dispose();
                    this.OleDBConnection = null;
                }
                if (Err.ErrNumber != 0)
                    Result = Err.ErrNumber;
                using (var objBaseW = new SPIBaseW(SPICommonSource.cSPI))
                    objBaseW.SPI_LogEvent(Err.Message, EventLogEntryType.Warning, 0);
                if (RaiseError)
                    throw;
            }
            catch (SqlException Err)
            {
                string MessageText = "";
                int NativeErrNo = 0;
                string ErrMsg = DisplayDataException(Err, ref MessageText, ref NativeErrNo);
                SPICommonSource.cSPI.SPI_ErrAttach(1010, ErrMsg, false, -1, false, SPIBase.EventSeverity.Error, 0, Err);
                this.DBOpenFails += 1;
                if (this.SQLDBConnection != null)
                {
                    this.SQLDBConnection.Dispose();
                    this.SQLDBConnection = null;
                }
                if (this.OleDBConnection != null)
                {
                    this.OleDBConnection.Dispose();
                    this.OleDBConnection = null;
                }
                if (SPICommonSource.cSPI.SPIErr_Number != 0)
                    Result = SPICommonSource.cSPI.SPIErr_Number;
                using (var objBaseW = new SPIBaseW(SPICommonSource.cSPI))
                    objBaseW.SPI_LogEvent(SPICommonSource.SPI_Msg(4129) + ErrMsg, EventLogEntryType.Warning, 0);
                if (RaiseError)
                    throw;
            }
            catch (OleDbException Err)
            {
                SPICommonSource.SPI_AssertErrAttach(Err);
                string MessageText = "";
                int NativeErrNo = 0;
                string ErrMsg = DisplayDataException(Err, ref MessageText, ref NativeErrNo);
                SPICommonSource.cSPI.SPI_ErrAttach(1010, ErrMsg, false, -1, false, SPIBase.EventSeverity.Error, 0, Err);
                this.DBOpenFails += 1;
                if (this.SQLDBConnection != null)
                {
                    this.SQLDBConnection.Dispose();
                    this.SQLDBConnection = null;
                }
                if (this.OleDBConnection != null)
                {
                    this.OleDBConnection.Dispose();
                    this.OleDBConnection = null;
                }
                if (SPICommonSource.cSPI.SPIErr_Number != 0)
                    Result = SPICommonSource.cSPI.SPIErr_Number;
                using (var objBaseW = new SPIBaseW(SPICommonSource.cSPI))
                    objBaseW.SPI_LogEvent(SPICommonSource.SPI_Msg(4129) + ErrMsg, EventLogEntryType.Warning, 0);
                if (RaiseError)
                    throw;
            }
            catch (Exception Err)
            {
                SPICommonSource.cSPI.SPI_ErrAttach(1010, "", false, -1, false, 0, 0, Err);
                this.DBOpenFails += 1;
                if (this.SQLDBConnection != null)
                {
                    this.SQLDBConnection.Dispose();
                    this.SQLDBConnection = null;
                }
                if (this.OleDBConnection != null)
                {
                    this.OleDBConnection.Dispose();
                    this.OleDBConnection = null;
                }
                if (SPICommonSource.cSPI.SPIErr_Number != 0)
                    Result = SPICommonSource.cSPI.SPIErr_Number;
                if (RaiseError)
                    throw;
            }
            finally
            {
                SPICommonSource.cSPI.SPIExit(PT);
                this.LockAdoNet.ReleaseMutex();
            }

            return Result;
        }

        /// <summary>
        /// Replaces dialect tokens with SQL Server or Jet syntax, then fills numbered placeholders
        /// &lt;1&gt;, &lt;2&gt; and onward from Params, or from ObjParams only when Params is null.
        /// Example on SQL Server, not a stored procedure: "Name=&lt;N&gt;'&lt;1&gt;'" with the
        /// value O'Brien gives "Name=N'O''Brien'".
        /// </summary>
        public string FormatSQLCommands(string SQL, string[] Params = null, bool ForStoredProcedure = false, object[] ObjParams = null)
        {
            int I;
            string SQLCommand = SQL;
            if (m_SQLServer)
            {
                SQLCommand = Strings.Replace(SQLCommand, "<LEFTJOIN>", "*");
                SQLCommand = Strings.Replace(SQLCommand, "<DATEQUOTE>", @"'");
                SQLCommand = Strings.Replace(SQLCommand, "<&>", "+");
                SQLCommand = Strings.Replace(SQLCommand, "<DELETE *>", @"DELETE");
                SQLCommand = Strings.Replace(SQLCommand, "<.*>", "");
                SQLCommand = Strings.Replace(SQLCommand, "<True>", "1");
                // In SQL Server text the N prefix marks a string literal as Unicode. For
                // stored-procedure calls the token is removed instead.
                if (ForStoredProcedure)
                    SQLCommand = Strings.Replace(SQLCommand, "<N>", "");    // Turns to just string without  N  prefix.
                else
                    SQLCommand = Strings.Replace(SQLCommand, "<N>", "N");  // 4/15/2005 - Add N as prefix to quoted string, to make them Unicode.
            }
            else
            {
                SQLCommand = Strings.Replace(SQLCommand, "<DATEQUOTE>", "#");
                SQLCommand = Strings.Replace(SQLCommand, "<&>", "&");
                SQLCommand = Strings.Replace(SQLCommand, "<DELETE *>", @"DELETE *");
                SQLCommand = Strings.Replace(SQLCommand, "<.*>", ".*");
                SQLCommand = Strings.Replace(SQLCommand, "<True>", "True");
                SQLCommand = Strings.Replace(SQLCommand, "<N>", "");
            }
            var ParamNo = 0;
            string QuotedStr;
            if (Params != null)
            {
                int UB;
                UB = Information.UBound(Params, 1);
                for (I = 0; I <= UB; I++)
                {
                    QuotedStr = Params[I];
                    ParamNo += 1;
                    // For stored procedures, a placeholder wrapped in quotes or # signs is
                    // replaced together with its wrappers, so the value goes in bare. Example:
                    // "'<2>'" with 7 gives 7.
                    if (ForStoredProcedure)
                    {
                        SQLCommand = Strings.Replace(SQLCommand, "'<" + Conversions.ToString(ParamNo) + ">'", QuotedStr);
                        SQLCommand = Strings.Replace(SQLCommand, "#<" + Conversions.ToString(ParamNo) + ">#", QuotedStr);
                    }
                    // unless it is a stored procedure invocation, double the quote (') characters to make a SQL Server or Jet string literal from the variable value.
                    else
                    {
                        // Outside stored procedures, single quotes are doubled so the value stays
                        // inside its literal.
                        QuotedStr = Strings.Replace(QuotedStr, @"'", @"''"); 
                    }
                    // Catches placeholders without wrappers. After the replacement above, this is
                    // where a wrapped placeholder's doubled-quote value lands.
                    SQLCommand = Strings.Replace(SQLCommand, "<" + Conversions.ToString(ParamNo) + ">", QuotedStr);
                }

            }
            else if (ObjParams != null)
            {
                int UB;
                UB = Information.UBound(ObjParams, 1);
                for (I = 0; I <= UB; I++)
                {
                    // Each object is first turned into text by SPI_StringFromObj. The same quoting
                    // rules then apply as for string parameters.
                    QuotedStr = SPICommonSource.cSPI.SPI_StringFromObj(ObjParams[I]);
                    ParamNo += 1;
                    if (ForStoredProcedure)
                    {
                        SQLCommand = Strings.Replace(SQLCommand, "'<" + Conversions.ToString(ParamNo) + ">'", QuotedStr);
                        SQLCommand = Strings.Replace(SQLCommand, "#<" + Conversions.ToString(ParamNo) + ">#", QuotedStr);
                    }
                    else
                    {
                        QuotedStr = Strings.Replace(QuotedStr, @"'", @"''"); 
                    }
                    SQLCommand = Strings.Replace(SQLCommand, "<" + Conversions.ToString(ParamNo) + ">", QuotedStr);
                }
            }

            return SQLCommand;
        }

        /// <summary>
        /// Turns wildcard patterns into LIKE syntax: "A*B?" becomes "A%B_".
        /// </summary>
        public string SqlLike(string InputStr)
        {
            InputStr = Strings.Replace(InputStr, "*", "%");
            return Strings.Replace(InputStr, "?", "_");
        }

        /// <summary>
        /// Escapes LIKE metacharacters by wrapping each in brackets, so they match literally:
        /// "50%_x" becomes "50[%][_]x". A null or empty input has length 0 and gives "".
        /// </summary>
        public string SqlRemoveLikeCharacters(string InputStr)
        {
            int I;
            var OutputStr = new StringBuilder(256);
            {
                int InputLen = Strings.Len(InputStr);
                // Walks positions from 1 to the length, taking one character at a time.
                for (I = 1; I <= InputLen; I++)
                {
                    var C = SPIBase.Mid(InputStr, I, 1);
                    if (C == "[" || C == "_" || C == "%")
                        OutputStr.Append("[" + SPIBase.Mid(InputStr, I, 1) + "]");
                    else
                        OutputStr.Append(SPIBase.Mid(InputStr, I, 1));
                }
            }

            return OutputStr.ToString();
        }

        /// <summary>
        /// Formats the date as "yyyy-MM-dd HH:mm:ss" after moving it into the database date range.
        /// Jet wraps it in # signs. A SQL parameter gets the ODBC {ts'...'} escape. Plain SQL
        /// Server text uses Convert with style 120, which reads exactly this layout.
        /// </summary>
        public string SQLDateTime(DateTime OrigDateAndTime, bool ForParam = false)
        {
            OrigDateAndTime = SPI_UseDBDateZero(OrigDateAndTime);
            string Result = string.Format("{0:yyyy}-{0:MM}-{0:dd} {0:HH}:{0:mm}:{0:ss}", OrigDateAndTime);
            if (IsJet)
                Result = "#" + Result + "#";   // Note: if this ever goes back to being done via a parameter, the Parameter type must be given to ADODB as adDBTimestamp.
            else if (ForParam)
            {
                // Note, all SQL parameters passed into ADO are loosely typed. That is, they are marked as VARIANT. It is possible to get around this
                // by explicitly setting the SQL statement to execute in ADO to be in ODBC format instead of OLEDB format.
                Result = "{ts'" + Result + "'}";
            }
            else
                Result = "Convert(DateTime,'" + Result + "',120)";
            return Result;
        }
        /// <summary>
        /// Shifts dates that fall below DBDateZero up into range while keeping their offset. A date
        /// before the year-1900 boundary keeps its distance from DateZero. A date between that
        /// boundary and DBDateZero keeps its distance from the boundary. Later dates pass
        /// unchanged.
        /// </summary>
        private DateTime SPI_UseDBDateZero(DateTime DateVal)
        {
            DateTime Result;
            if (DateTime.Compare(DateVal, new DateTime(1900, 1, 1)) < 0)                                   // Date is less than 1/1/1900.
                Result = SPIBase.DBDateZero.AddTicks(DateVal.Subtract(SPIBase.DateZero).Ticks);
            else if (DateTime.Compare(DateVal, SPIBase.DBDateZero) < 0)      //  Date is between 1/1/1900 and DBDateZero.
                Result = SPIBase.DBDateZero.AddTicks(DateVal.Subtract(new DateTime(1900, 1, 1)).Ticks);
            else
                Result = DateVal;
            return Result;
        }
        /// <summary>
        /// DBNull maps straight to DBDateZero. Any other object is converted with
        /// Conversions.ToDate, which throws on values it cannot convert, and then normalized as
        /// above.
        /// </summary>
        private DateTime SPI_UseDBDateZero(object DateObj)
        {
            DateTime Result;
            if (Information.IsDBNull(DateObj))
                Result = SPIBase.DBDateZero;
            else
                Result = SPI_UseDBDateZero(Conversions.ToDate(DateObj));
            return Result;
        }

        #region "StmtCacheAdd/Flush"
        /// <summary>
        /// Queues a statement, adding a ';' terminator when it lacks one. The batch runs once it
        /// passes 16000 characters. On Jet every statement flushes at once, so nothing is batched
        /// there.
        /// </summary>
        public void StmtCacheAdd(string SQL)
        {
            int pt = 0;
            try
            {
                this.LockAdoNet.WaitOne();
                pt = SPICommonSource.cSPI.SPIEnter("SPIAdoNet.StmtCacheAdd");

                m_StmtCache.Append(SQL);
                if (SPIBase.Right(SQL, 1) != ";")
                    m_StmtCache.Append(";");
                if (m_StmtCache.Length > 16000 || m_SQLServer == false)
                    StmtCacheFlush();
            }

            catch (Exception ex)
            {
                SPICommonSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPICommonSource.cSPI.SPIExit(pt);
                this.LockAdoNet.ReleaseMutex();
            }
        }

        public void StmtCacheFlush()
        {
            int pt = 0;
            try
            {
                this.LockAdoNet.WaitOne();
                pt = SPICommonSource.cSPI.SPIEnter("SPIAdoNet.StmtCacheFlush");

                if (m_StmtCache.Length > 0)
                {
                    // The builder is copied and then cleared before execution. If ExecuteCmd
                    // throws, the failed batch does not stay queued and run again on the next
                    // flush.
                    string StmtStr = m_StmtCache.ToString();  // Needed because Remove() requires passing by value version.
                    m_StmtCache.Remove(0, m_StmtCache.Length);
                    object LastInsertedID = null;
                    // The whole batch goes out as one CommandType.Text command, with 600 passed as
                    // the third argument. The last-inserted id is not used.
                    ExecuteCmd(StmtStr, CommandType.Text, 600, null, null, ref LastInsertedID, false);
                }
            }

            catch (Exception)
            {
                // Also clears anything left in the cache when the failure happened before the
                // copy.
                m_StmtCache.Remove(0, m_StmtCache.Length);  // Clear out, if there is an error.
                throw;
            }
            finally
            {
                SPICommonSource.cSPI.SPIExit(pt);
                this.LockAdoNet.ReleaseMutex();
            }
        }
        #endregion
        /// <summary>
        /// Forwards to the five-argument overload with empty strings for its first two arguments.
        /// Here the first positional string is the Jet path.
        /// </summary>
        public void SaveConnectionInfo(string JetPath = "", string SQLServerName = "", string SQLDBName = "")
        {
            this.SaveConnectionInfo("", "", JetPath, SQLServerName, SQLDBName);
        }
        /// <summary>
        /// Same forwarding, but this overload's first string is the SqlCe path and it leaves the
        /// second argument empty.
        /// </summary>
        public void SaveConnectionInfo(string SqlCePath, string JetPath = "", string SQLServerName = "", string SQLDBName = "")
        {
            this.SaveConnectionInfo(SqlCePath, "", JetPath, SQLServerName, SQLDBName);
        }
    }
}
