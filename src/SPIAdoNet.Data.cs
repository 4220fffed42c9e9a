/*
 * Holds the connection kind, its connection string and the open connection, and runs single
 * commands on that connection. SaveConnectionInfo chooses between SQL Server through SqlClient and
 * Jet through OLE DB. NewCommand later builds each command on the connection of that kind, so the
 * matching connection field must be set first. ExecuteCmd and ControlValueGet share one mutex and
 * one pattern: take the lock, enter the call trace, do the work, attach any exception to the
 * shared error record and rethrow it, then leave the trace and release the lock.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SPIStdBaseLib;

namespace SPIDBLib
{
    // The connection, its state and the commands that the rest of SPIAdoNet runs on it.
    public partial class SPIAdoNet
    {
        /// <summary>
        /// True when a server name was saved; NewCommand uses it to pick SqlClient over OLE DB.
        /// </summary>
        private bool m_SQLServer;
        private string m_JetPath = "";
        private int m_SqlVersionNum;
        private string m_DBConnString = "";
        private bool m_UseTransactionScope;
        private readonly StringBuilder m_StmtCache = new StringBuilder();
        private int m_ConnectionThreadId;
        private string m_ConnectionThreadName;
        /// <summary>
        /// A Mutex belongs to the thread that waited on it, and that thread may take it again.
        /// ReleaseMutex from any other thread throws, so each wait and its release stay on one
        /// thread within one call.
        /// </summary>
        private readonly Mutex LockAdoNet = new Mutex();

        public SqlConnection SQLDBConnection;
        public OleDbConnection OleDBConnection;
        /// <summary>
        /// The tests show that a failed open adds one to DBOpenFails and leaves DBOpenCount
        /// unchanged.
        /// </summary>
        public int DBOpenCount;
        public int DBOpenFails;
        public bool AllowSQLPrepares = true;
        public Action<string> SevereDBErrorCallback;   // Called with the message of a severe error at open.
        public string DatabasePath { get; private set; } = "";
        public string DBInfoFolder { get; set; } = "";

        /// <summary>
        /// The kind is SQL Server whenever SQLServerName is not empty, whatever JetPath holds, and
        /// JetPath is kept either way. For server dbhost and database shop the string is Data
        /// Source=dbhost;Initial Catalog=shop;Integrated Security=SSPI, which uses Windows
        /// authentication, and DatabasePath is dbhost/shop.
        /// </summary>
        public void SaveConnectionInfo(string SqlCePath, string SqlCePassword, string JetPath, string SQLServerName, string SQLDBName)
        {
            m_JetPath = JetPath;
            m_SQLServer = !string.IsNullOrEmpty(SQLServerName);
            if (m_SQLServer)
            {
                m_DBConnString = "Data Source=" + SQLServerName + ";Initial Catalog=" + SQLDBName + ";Integrated Security=SSPI";
                DatabasePath = SQLServerName + "/" + SQLDBName;
            }
            else
            {
                m_DBConnString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + JetPath;
                DatabasePath = JetPath;
            }
        }

        /// <summary>
        /// Each field is set to null after it is disposed, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (SQLDBConnection != null)
            {
                SQLDBConnection.Dispose();
                SQLDBConnection = null;
            }
            if (OleDBConnection != null)
            {
                OleDBConnection.Dispose();
                OleDBConnection = null;
            }
        }

        private static long GetTickCount()
        {
            // The 64-bit count does not wrap after about 49 days, as Environment.TickCount does.
            return Environment.TickCount64;   // Milliseconds since the machine started.
        }

        private static string DisplayableConnectionString(string ConnectionString)
        {
            // Masks the value of any Password or Pwd key, in any letter case, up to the next
            // semicolon, and keeps the key as written: Server=x;pwd=abc becomes
            // Server=x;pwd=*****.
            return Regex.Replace(ConnectionString, @"(Password|Pwd)\s*=[^;]*", "$1=*****", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Only the first error fills MessageText and NativeErrNo, because the text is empty only
        /// before the first line is added. Every error then adds one line. With no errors the refs
        /// keep their values and the result is empty.
        /// </summary>
        private string DisplayDataException(SqlException Err, ref string MessageText, ref int NativeErrNo)
        {
            var Text = new StringBuilder();
            foreach (SqlError E in Err.Errors)
            {
                if (Text.Length == 0)
                {
                    MessageText = E.Message;
                    NativeErrNo = E.Number;
                }
                Text.AppendLine("Error " + E.Number + " (class " + E.Class + ", state " + E.State + "): " + E.Message);
            }
            return Text.ToString();
        }

        private string DisplayDataException(OleDbException Err, ref string MessageText, ref int NativeErrNo)
        {
            var Text = new StringBuilder();
            foreach (OleDbError E in Err.Errors)
            {
                if (Text.Length == 0)
                {
                    MessageText = E.SQLState;   // Jet puts its error number here.
                    NativeErrNo = E.NativeError;
                }
                Text.AppendLine("Error " + E.SQLState + " (native " + E.NativeError + ", " + E.Source + "): " + E.Message);
            }
            return Text.ToString();
        }

        /// <summary>
        /// The connection of the saved kind must already be set; a null one gives a
        /// NullReferenceException here.
        /// </summary>
        private DbCommand NewCommand()
        {
            return m_SQLServer ? SQLDBConnection.CreateCommand() : OleDBConnection.CreateCommand();
        }

        public int ExecuteCmd(string SQL, CommandType CmdType, int TimeoutSecs, object[] ObjParams, string[] Params, ref object LastInsertedID, bool GetLastInsertedID)
        {
            int pt = 0;
            try
            {
                this.LockAdoNet.WaitOne();
                pt = SPICommonSource.cSPI.SPIEnter("SPIAdoNet.ExecuteCmd");

                using (var Cmd = NewCommand())
                {
                    // The stored-procedure flag changes how placeholders are filled; the tests
                    // show that it drops the quotes around a parameter and the <N> prefix.
                    Cmd.CommandText = FormatSQLCommands(SQL, Params, CmdType == CommandType.StoredProcedure, ObjParams);
                    Cmd.CommandType = CmdType;
                    Cmd.CommandTimeout = TimeoutSecs;
                    // The count returned below is this statement's rows affected, not anything
                    // from the identity query.
                    int Result = Cmd.ExecuteNonQuery();
                    if (GetLastInsertedID)
                    {
                        // The same command, and so the same connection, asks for the last identity
                        // value made in that session, so inserts on other connections don't change
                        // it.
                        Cmd.CommandText = "SELECT @@IDENTITY";
                        Cmd.CommandType = CommandType.Text;
                        LastInsertedID = Cmd.ExecuteScalar();
                    }
                    return Result;
                }
            }
            catch (Exception ex)
            {
                // The error is recorded first, and throw then rethrows it with its stack trace
                // intact.
                SPICommonSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPICommonSource.cSPI.SPIExit(pt);
                this.LockAdoNet.ReleaseMutex();
            }
        }

        // The value stored under Name in the control table (ControlValues.sql); Default where no row holds one.
        public string ControlValueGet(string Name, string Default)
        {
            int pt = 0;
            try
            {
                this.LockAdoNet.WaitOne();
                pt = SPICommonSource.cSPI.SPIEnter("SPIAdoNet.ControlValueGet");

                using (var Cmd = NewCommand())
                {
                    // Name goes in as a parameter rather than into the SQL text, so it needs no
                    // quoting.
                    Cmd.CommandText = "SELECT ControlValue FROM ControlValues WHERE ControlName = @Name";
                    var Param = Cmd.CreateParameter();
                    Param.ParameterName = "@Name";
                    Param.Value = Name;
                    Cmd.Parameters.Add(Param);
                    var Value = Cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches and DBNull when the row holds
                    // NULL; both cases give Default.
                    return Value == null || Value is DBNull ? Default : Value.ToString();
                }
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
    }
}
