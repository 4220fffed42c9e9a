// Stand-in for Microsoft SQL Server, which can't be had here. It listens on 127.0.0.1 and speaks the part of TDS 7.4
// that System.Data.SqlClient uses: PRELOGIN (no encryption), LOGIN7 (any login), SQL batches and sp_executesql calls
// with nvarchar and int parameters. Each SQL text goes, unchanged, to one SQLite file through Microsoft.Data.Sqlite;
// result sets, row counts and SQLite's errors come back as TDS tokens.
// Usage: SqlServerStandIn <port, 0 for any free one> <SQLite file> [server major version, 16 by default]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS.
        private readonly TcpListener Listener;
        private readonly string DBFile;
        private readonly byte MajorVersion;

        public int Port => ((IPEndPoint)Listener.LocalEndpoint).Port;

        public TdsServer(int Port, string DBFile, byte MajorVersion = 16)
        {
            this.DBFile = DBFile;
            this.MajorVersion = MajorVersion;
            // Listens on the loopback address only, so clients on other machines can't connect,
            // unlike SQL Server.
            Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start();
            new Thread(() => { while (true) { var Client = Listener.AcceptTcpClient(); new Thread(() => Serve(Client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        public static void Main(string[] Args)
        {
            var Server = new TdsServer(int.Parse(Args[0]), Args[1], Args.Length > 2 ? byte.Parse(Args[2]) : (byte)16);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + Server.Port + " serving " + Args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve(TcpClient Client)
        {
            using (Client)
            using (var Net = Client.GetStream())
            using (var Db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DBFile }.ToString()))
            {
                // Each client gets its own connection to the one SQLite file, whatever database
                // its login names, where SQL Server would open the named catalog.
                Db.Open();
                try
                {
                    while (true)
                    {
                        byte Type = ReadMessage(Net, out byte[] Msg);
                        var Reply = new MemoryStream();
                        var W = new BinaryWriter(Reply);
                        try
                        {
                            Answer(W, Db, Type, Msg);
                        }
                        catch (Exception Ex)
                        {
                            Reply.SetLength(0);   // What was written before the failure is dropped.
                            Error(W, Ex is SqliteException SqlErr ? SqlErr.SqliteErrorCode : 50000, Ex.Message);
                        }
                        WriteMessage(Net, Reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private void Answer(BinaryWriter W, SqliteConnection Db, byte Type, byte[] Msg)
        {
            if (Type == 0x12)        // PRELOGIN: version, encryption not supported, instance ok, no MARS.
                W.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, MajorVersion, 0, 0, 0, 0, 0, 2, 0, 0 });
            else if (Type == 0x10)   // LOGIN7
                Login(W, Msg);
            else if (Type == 0x01)   // SQL batch, after its headers.
                Execute(W, Db, Encoding.Unicode.GetString(Msg, BitConverter.ToInt32(Msg, 0), Msg.Length - BitConverter.ToInt32(Msg, 0)), new List<(string, object)>(), false);
            else if (Type == 0x03)   // RPC
                Rpc(W, Db, Msg);
            else if (Type == 0x06)   // Attention: acknowledged.
                Done(W, 0xFD, 0x20, 0);
            else
                throw new NotSupportedException("The stand-in does not serve TDS message type " + Type + ".");
        }

        private static byte ReadMessage(Stream Net, out byte[] Msg)
        {
            var Body = new MemoryStream();
            var Head = new byte[8];
            do
            {
                Net.ReadExactly(Head);
                var Part = new byte[(Head[2] << 8 | Head[3]) - 8];
                Net.ReadExactly(Part);
                Body.Write(Part);
            }
            while ((Head[1] & 1) == 0);   // Until the end of the message.
            Msg = Body.ToArray();
            return Head[0];
        }

        private static void WriteMessage(Stream Net, byte[] Data)
        {
            int Pos = 0;
            for (byte Id = 1; ; Id++)
            {
                int Len = Math.Min(PacketSize - 8, Data.Length - Pos);
                bool Last = Pos + Len == Data.Length;
                var Packet = new byte[Len + 8];
                Packet[0] = 4;   // Tabular result.
                Packet[1] = (byte)(Last ? 1 : 0);
                Packet[2] = (byte)((Len + 8) >> 8);
                Packet[3] = (byte)(Len + 8);
                Packet[6] = Id;
                Array.Copy(Data, Pos, Packet, 8, Len);
                Net.Write(Packet);
                Pos += Len;
                if (Last)
                    break;
            }
        }

        /// <summary>
        /// Accepts any user name and password without checking them, where SQL Server rejects a
        /// login it can't authenticate. The packet size is always 4096, whatever the client asked
        /// for.
        /// </summary>
        private void Login(BinaryWriter W, byte[] Msg)
        {
            string Database = Encoding.Unicode.GetString(Msg, BitConverter.ToUInt16(Msg, 68), BitConverter.ToUInt16(Msg, 70) * 2);
            Token(W, 0xE3, T => { T.Write((byte)1); BVarChar(T, Database.Length > 0 ? Database : "master"); BVarChar(T, ""); });
            Token(W, 0xE3, T => { T.Write((byte)7); T.Write((byte)5); T.Write(Collation); T.Write((byte)0); });
            Token(W, 0xE3, T => { T.Write((byte)4); BVarChar(T, PacketSize.ToString()); BVarChar(T, PacketSize.ToString()); });
            Token(W, 0xAD, T =>   // LOGINACK: SQL interface, TDS 7.4, program name and version.
            {
                T.Write((byte)1);
                T.Write(new byte[] { 0x74, 0, 0, 4 });
                BVarChar(T, "SQL Server stand-in");
                T.Write(new byte[] { MajorVersion, 0, 0, 0 });
            });
            Done(W, 0xFD, 0, 0);
        }

        private void Rpc(BinaryWriter W, SqliteConnection Db, byte[] Msg)
        {
            int P = BitConverter.ToInt32(Msg, 0);
            int NameLen = BitConverter.ToUInt16(Msg, P);
            string Proc = NameLen == 0xFFFF ? "#" + BitConverter.ToUInt16(Msg, P + 2) : Encoding.Unicode.GetString(Msg, P + 2, NameLen * 2);
            P += 2 + (NameLen == 0xFFFF ? 2 : NameLen * 2) + 2;   // Name or number, then the option flags.
            var Params = new List<(string, object)>();
            if (Proc != "#10" && !Proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("The stand-in serves sp_executesql only, not " + Proc + ".");
            while (P < Msg.Length)
            {
                string Name = Encoding.Unicode.GetString(Msg, P + 1, Msg[P] * 2);
                P += 1 + Msg[P] * 2 + 1;   // Name, then the status flags.
                Params.Add((Name, ReadValue(Msg, ref P)));
            }
            // The declarations in the second parameter are skipped. Values are bound by name with
            // SQLite's own typing, where SQL Server converts them to the declared types.
            Execute(W, Db, (string)Params[0].Item2, Params.Skip(2).ToList(), true);   // The statement, its declarations, its values.
        }

        private static object ReadValue(byte[] Msg, ref int P)
        {
            byte Type = Msg[P++];
            if (Type == 0x26)   // INTN: its size, then the value's length and value.
            {
                int Len = Msg[P + 1];
                P += 2 + Len;
                return Len == 0 ? DBNull.Value : Len == 1 ? Msg[P - 1] : Len == 2 ? BitConverter.ToInt16(Msg, P - 2) : Len == 4 ? BitConverter.ToInt32(Msg, P - 4) : (object)BitConverter.ToInt64(Msg, P - 8);
            }
            if (Type != 0xE7)
                throw new NotSupportedException("The stand-in does not take parameters of TDS type 0x" + Type.ToString("X2") + ".");
            int MaxLen = BitConverter.ToUInt16(Msg, P);   // NVARCHAR: its size and collation, then the value.
            P += 7;
            if (MaxLen != 0xFFFF)
            {
                int Len = BitConverter.ToUInt16(Msg, P);
                P += 2;
                if (Len == 0xFFFF)
                    return DBNull.Value;
                P += Len;
                return Encoding.Unicode.GetString(Msg, P - Len, Len);
            }
            ulong Total = BitConverter.ToUInt64(Msg, P);   // NVARCHAR(MAX): chunks until one of length 0.
            P += 8;
            if (Total == ulong.MaxValue)
                return DBNull.Value;
            var Text = new MemoryStream();
            for (int Len; (Len = BitConverter.ToInt32(Msg, P)) != 0; P += 4 + Len)
                Text.Write(Msg, P + 4, Len);
            P += 4;
            return Encoding.Unicode.GetString(Text.ToArray());
        }

        private static void Execute(BinaryWriter W, SqliteConnection Db, string Sql, List<(string, object)> Params, bool Rpc)
        {
            using (var Cmd = Db.CreateCommand())
            {
                // The text is not translated, so T-SQL that SQLite lacks, such as TOP or
                // GETDATE(), fails here although SQL Server runs it.
                Cmd.CommandText = Sql;
                foreach (var (Name, Value) in Params)
                    Cmd.Parameters.AddWithValue(Name, Value);
                using (var Reader = Cmd.ExecuteReader())
                {
                    do
                        if (Reader.FieldCount > 0)
                            WriteResult(W, Reader, (byte)(Rpc ? 0xFF : 0xFD));   // DONEINPROC in a call, else DONE.
                    while (Reader.NextResult());
                    Done(W, (byte)(Rpc ? 0xFE : 0xFD), (ushort)(Reader.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(Reader.RecordsAffected, 0));
                }
            }
        }

        // COLMETADATA and ROW tokens: a column of whole numbers is BIGINT, of numbers FLOAT, else NVARCHAR(MAX).
        private static void WriteResult(BinaryWriter W, SqliteDataReader Reader, byte DoneToken)
        {
            var Rows = new List<object[]>();
            while (Reader.Read())
            {
                var Row = new object[Reader.FieldCount];
                Reader.GetValues(Row);
                Rows.Add(Row);
            }
            var Types = new byte[Reader.FieldCount];
            W.Write((byte)0x81);
            W.Write((ushort)Types.Length);
            for (int C = 0; C < Types.Length; C++)
            {
                var Values = Rows.Select(R => R[C]).Where(V => V != DBNull.Value).ToList();
                // Types come from the values, not from the declared column type that SQL Server
                // reports. An int column goes out as BIGINT, and an all-NULL column or an empty
                // result also goes out as BIGINT, because All on an empty list is true.
                Types[C] = (byte)(Values.All(V => V is long) ? 0x26 : Values.All(V => V is long || V is double) ? 0x6D : 0xE7);
                W.Write(0u);            // User type.
                W.Write((ushort)1);     // Nullable.
                W.Write(Types[C]);
                if (Types[C] == 0xE7)
                {
                    W.Write((ushort)0xFFFF);
                    W.Write(Collation);
                }
                else
                    W.Write((byte)8);
                BVarChar(W, Reader.GetName(C));
            }
            foreach (var Row in Rows)
            {
                W.Write((byte)0xD1);
                for (int C = 0; C < Types.Length; C++)
                {
                    if (Types[C] != 0xE7)
                    {
                        W.Write((byte)(Row[C] == DBNull.Value ? 0 : 8));
                        if (Row[C] is long L)
                            W.Write(Types[C] == 0x26 ? L : (double)L);
                        else if (Row[C] is double D)
                            W.Write(D);
                    }
                    else if (Row[C] == DBNull.Value)
                        W.Write(ulong.MaxValue);
                    else
                    {
                        var Bytes = Encoding.Unicode.GetBytes(Convert.ToString(Row[C], CultureInfo.InvariantCulture));
                        W.Write((ulong)Bytes.Length);
                        if (Bytes.Length > 0)
                        {
                            W.Write(Bytes.Length);
                            W.Write(Bytes);
                        }
                        W.Write(0);   // The last chunk.
                    }
                }
            }
            Done(W, DoneToken, 0x11, Rows.Count, 0xC1);   // More follows; the count is set; it was a SELECT.
        }

        private static void Error(BinaryWriter W, int Number, string Message)
        {
            Token(W, 0xAA, T =>
            {
                T.Write(Number);
                T.Write((byte)1);    // State.
                T.Write((byte)16);   // Class: an error in the statement.
                T.Write((ushort)Message.Length);
                T.Write(Encoding.Unicode.GetBytes(Message));
                BVarChar(T, "SQL Server stand-in");
                BVarChar(T, "");
                T.Write(1);          // Line.
            });
            Done(W, 0xFD, 2, 0);   // Final, with the error flag.
        }

        private static void Done(BinaryWriter W, byte DoneToken, ushort Status, long Count, ushort CurCmd = 0)
        {
            W.Write(DoneToken);
            W.Write(Status);
            W.Write(CurCmd);
            W.Write(Count);
        }

        private static void Token(BinaryWriter W, byte Type, Action<BinaryWriter> Body)
        {
            var Data = new MemoryStream();
            Body(new BinaryWriter(Data));
            W.Write(Type);
            W.Write((ushort)Data.Length);
            W.Write(Data.ToArray());
        }

        private static void BVarChar(BinaryWriter W, string Text)
        {
            W.Write((byte)Text.Length);
            W.Write(Encoding.Unicode.GetBytes(Text));
        }
    }
}
