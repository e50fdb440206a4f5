// Stand-in for SQL Server, which cannot run here: a small TDS 7.4 listener on 127.0.0.1:1433 that hands
// each statement to SQLite, in the database file named by its first argument. A new file gets the tables
// of the schema named by its second argument. Only the T-SQL forms that the pages use are translated.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

string database = "Data Source=" + args[0];
if (!File.Exists(args[0]))
{
    using SqliteConnection db = new SqliteConnection(database);
    db.Open();
    SqliteCommand command = db.CreateCommand();
    command.CommandText = Translate(File.ReadAllText(args[1]));
    command.ExecuteNonQuery();
}
TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => Serve(client, database)).Start();
}

static void Serve(TcpClient client, string database)
{
    using NetworkStream stream = client.GetStream();
    using SqliteConnection db = new SqliteConnection(database);
    db.Open();
    byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    try
    {
        while (true)
        {
            (int type, byte[] message) = Read(stream);
            MemoryStream output = new MemoryStream();
            BinaryWriter w = new BinaryWriter(output);
            if (type == 0x12)
            {
                // VERSION at offset 11 (6 bytes), ENCRYPTION at offset 17: NOT_SUP
                w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 });
            }
            else if (type == 0x10)
            {
                // The login message is never read, so any user name and password is accepted,
                // where SQL Server checks them.
                EnvChange(w, 1, VarChar("MDT"), VarChar("master"));
                EnvChange(w, 7, new byte[] { 5 }.Concat(collation).ToArray(), new byte[] { 0 });
                EnvChange(w, 4, VarChar("4096"), VarChar("4096"));
                byte[] name = VarChar("mdt SqlServer stand-in");
                w.Write((byte)0xAD);
                w.Write((ushort)(1 + 4 + name.Length + 4));
                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                w.Write(name);
                w.Write(new byte[] { 15, 0, 0, 0 });
                Done(w, 0xFD, 0, 0);
            }
            else if (type == 0x01)
            {
                int start = BitConverter.ToInt32(message, 0);
                Run(db, w, collation, Encoding.Unicode.GetString(message, start, message.Length - start), new List<(string, string)>(), false);
            }
            else if (type == 0x03)
            {
                // sp_executesql by id: the statement, its declaration, then each parameter as NVARCHAR
                int pos = BitConverter.ToInt32(message, 0) + 2 + 2 + 2;
                List<(string, string)> parameters = new List<(string, string)>();
                while (pos < message.Length)
                {
                    string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
                    pos += 1 + message[pos] * 2 + 1 + 1 + 2 + 5;
                    int length = BitConverter.ToUInt16(message, pos);
                    pos += 2;
                    // Every parameter reaches SQLite as a string or null, where SQL Server would
                    // bind each with its declared type.
                    parameters.Add((name, length == 0xFFFF ? null : Encoding.Unicode.GetString(message, pos, length)));
                    pos += length == 0xFFFF ? 0 : length;
                }
                Run(db, w, collation, parameters[0].Item2, parameters.Skip(2).ToList(), true);
            }
            else
            {
                continue;
            }
            Send(stream, output.ToArray());
        }
    }
    catch (EndOfStreamException)
    {
    }
    catch (IOException)
    {
    }
}

static (int, byte[]) Read(Stream stream)
{
    MemoryStream message = new MemoryStream();
    byte[] header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        message.Write(body);
    }
    while ((header[1] & 0x01) == 0);
    return (header[0], message.ToArray());
}

static void Send(Stream stream, byte[] data)
{
    for (int offset = 0; ; offset += 4088)
    {
        int size = Math.Min(4088, data.Length - offset);
        bool last = offset + size == data.Length;
        stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0 });
        stream.Write(data, offset, size);
        if (last) { return; }
    }
}

static void Run(SqliteConnection db, BinaryWriter w, byte[] collation, string sql, List<(string, string)> parameters, bool rpc)
{
    ushort status = 0x10;
    long count = 0;
    try
    {
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = Translate(sql);
        foreach ((string name, string value) in parameters)
        {
            command.Parameters.AddWithValue(name, (object)value ?? DBNull.Value);
        }
        using SqliteDataReader reader = command.ExecuteReader();
        if (reader.FieldCount > 0)
        {
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            // Every column is announced with the same text type, length and collation, and each
            // value is sent as the text of its ToString(), so clients get strings where SQL Server
            // would send each column's own type.
            for (int i = 0; i < reader.FieldCount; i++)
            {
                w.Write(0u);
                w.Write((ushort)0x0001);
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(collation);
                w.Write(VarChar(reader.GetName(i)));
            }
            while (reader.Read())
            {
                count++;
                w.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        w.Write((ushort)0xFFFF);
                        continue;
                    }
                    byte[] value = Encoding.Unicode.GetBytes(reader.GetValue(i).ToString());
                    w.Write((ushort)value.Length);
                    w.Write(value);
                }
            }
        }
        else
        {
            count = reader.RecordsAffected;
        }
    }
    catch (SqliteException e)
    {
        w.BaseStream.SetLength(0);
        byte[] text = Encoding.Unicode.GetBytes(e.Message);
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
        // Errors carry 50000 plus the SQLite error code and SQLite's message, not the number and
        // text SQL Server would give.
        w.Write(50000 + e.SqliteErrorCode);
        w.Write(new byte[] { 1, 16 });
        w.Write((ushort)e.Message.Length);
        w.Write(text);
        w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
        status = 0x02;
    }
    Done(w, rpc ? (byte)0xFF : (byte)0xFD, status, count);
    if (rpc)
    {
        w.Write((byte)0x79);
        w.Write(0);
        Done(w, 0xFE, 0, 0);
    }
}

// The T-SQL forms that the pages use and SQLite lacks: the [dbo]. prefix, DELETE without FROM, + joining strings
static string Translate(string sql)
{
    sql = Regex.Replace(sql.Replace("[dbo].", ""), @"^\s*DELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
    return sql.Replace(" + ", " || ");
}

static byte[] VarChar(string text)
{
    return new byte[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
}

static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
{
    w.Write((byte)0xE3);
    w.Write((ushort)(1 + newValue.Length + oldValue.Length));
    w.Write(type);
    w.Write(newValue);
    w.Write(oldValue);
}

static void Done(BinaryWriter w, byte token, ushort status, long count)
{
    w.Write(token);
    w.Write(status);
    w.Write((ushort)0);
    w.Write(count);
}
