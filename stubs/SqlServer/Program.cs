// STAND-IN, not SQL Server: a small TDS server on 127.0.0.1 for this project's tests and README
// example, as much of the protocol as Mono's SqlClient uses (PRELOGIN without encryption, LOGIN7
// accepting any login, SQL batches, RPC sp_executesql). Each login's database is an SQLite file in
// the data folder, attached as schema dbo; the SQL runs on SQLite (see Database.cs).
// Usage: SqlServer <port> <data folder> [<database> <script.sql>]...
// Each database/script pair is run before the server listens.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

static class Program
{
    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        string dataFolder = Directory.CreateDirectory(args[1]).FullName;
        for (int i = 2; i + 1 < args.Length; i += 2)
            Database.Open(dataFolder, args[i]).Run(File.ReadAllText(args[i + 1]), new List<SqliteParameter>());
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data in {dataFolder}");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, dataFolder).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One client connection: reads TDS messages and answers each.</summary>
class Session
{
    const byte PRELOGIN = 0x12, LOGIN7 = 0x10, SQLBATCH = 0x01, RPC = 0x03, ATTENTION = 0x06, REPLY = 0x04;
    const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
    const ushort PROCID_EXECUTESQL = 10;

    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly string dataFolder;
    Database database;
    int packetSize = 4096;

    public Session(TcpClient client, string dataFolder)
    {
        this.client = client;
        stream = client.GetStream();
        this.dataFolder = dataFolder;
    }

    public void Run()
    {
        using (client)
        {
            try
            {
                while (ReadMessage(out byte type, out byte[] message))
                {
                    var reply = new TdsWriter();
                    switch (type)
                    {
                        case PRELOGIN: PreLogin(reply); break;
                        case LOGIN7: Login(message, reply); break;
                        case SQLBATCH:
                        case RPC:
                            Execute(type, message, reply);
                            break;
                        // Attention gets its acknowledgement at once and cancels nothing, because
                        // each batch here has run to the end before the next message is read; SQL
                        // Server would first stop the running request.
                        case ATTENTION: reply.Done(0xFD, DONE_ATTN, 0); break;
                        default: continue;
                    }
                    Send(reply.ToArray());
                }
            }
            catch (Exception e)
            {
                // The client went away, or sent what the stand-in does not read.
                if (e is not IOException) Console.Error.WriteLine(e);
            }
        }
    }

    bool ReadMessage(out byte type, out byte[] message)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadExactly(header)) { message = null; return false; }
            type = header[0];
            int length = (header[2] << 8) | header[3];
            var part = new byte[length - 8];
            if (!ReadExactly(part)) { message = null; return false; }
            body.Write(part);
            if ((header[1] & 0x01) != 0) break;
        }
        message = body.ToArray();
        return true;
    }

    bool ReadExactly(byte[] buffer)
    {
        try
        {
            stream.ReadExactly(buffer);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    void Send(byte[] data)
    {
        int max = packetSize - 8, offset = 0, id = 1;
        do
        {
            int n = Math.Min(max, data.Length - offset);
            bool last = offset + n >= data.Length;
            var packet = new byte[n + 8];
            packet[0] = REPLY;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = (byte)id++;
            Array.Copy(data, offset, packet, 8, n);
            stream.Write(packet);
            offset += n;
        } while (offset < data.Length);
    }

    static void PreLogin(TdsWriter reply)
    {
        // Options: VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS (off); then their data.
        byte[][] data = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        int offset = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            reply.Byte((byte)i);
            reply.UShortBE((ushort)offset);
            reply.UShortBE((ushort)data[i].Length);
            offset += data[i].Length;
        }
        reply.Byte(0xFF);
        foreach (var d in data) reply.Bytes(d);
    }

    void Login(byte[] login, TdsWriter reply)
    {
        packetSize = Math.Clamp((int)BitConverter.ToUInt32(login, 8), 512, 32767);
        string name = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
        // An empty database name opens the master file here, where SQL Server would use the
        // login's default database.
        if (name == "") name = "master";
        database = Database.Open(dataFolder, name);
        reply.EnvChange(1, name, "master");
        reply.EnvChangeCollation();
        reply.EnvChange(4, packetSize.ToString(), packetSize.ToString());
        reply.LoginAck();
        reply.Done(0xFD, 0, 0);
    }

    void Execute(byte type, byte[] message, TdsWriter reply)
    {
        var reader = new TdsReader(message);
        reader.Skip((int)reader.UInt() - 4); // ALL_HEADERS
        byte done = type == RPC ? (byte)0xFF : (byte)0xFD;
        try
        {
            string sql;
            var parameters = new List<SqliteParameter>();
            if (type == SQLBATCH)
            {
                sql = reader.UnicodeRest();
            }
            else
            {
                ushort nameLength = reader.UShort();
                // An RPC that names its procedure, or uses any procedure id other than
                // sp_executesql's, gets an error here, where SQL Server would run it.
                if (nameLength != 0xFFFF || reader.UShort() != PROCID_EXECUTESQL)
                    throw new NotSupportedException("The stand-in only runs sp_executesql");
                reader.UShort(); // option flags
                sql = (string)reader.Parameter(out _);
                if (!reader.End) reader.Parameter(out _); // the parameter declarations
                while (!reader.End)
                {
                    object value = reader.Parameter(out string name);
                    parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
                }
            }
            Result result = database.Run(sql, parameters);
            // Written aside first, so that a value that fails to convert leaves no half a row.
            var tokens = new TdsWriter();
            foreach (var set in result.Sets)
            {
                tokens.Columns(set);
                foreach (var row in set.Rows) tokens.Row(set, row);
                tokens.Done(done, DONE_MORE | DONE_COUNT, set.Rows.Count);
            }
            if (result.Affected >= 0) tokens.Done(done, DONE_MORE | DONE_COUNT, result.Affected);
            reply.Bytes(tokens.ToArray());
        }
        catch (Exception e)
        {
            reply.Error(e.Message);
            reply.Done(done, DONE_ERROR | DONE_MORE, 0);
        }
        if (type == RPC)
        {
            reply.Byte(0x79); // RETURNSTATUS
            reply.Int(0);
            reply.Done(0xFE, 0, 0);
        }
        else reply.Done(0xFD, 0, 0);
    }
}
