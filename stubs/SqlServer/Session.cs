// Part of the SQL Server stand-in (see Server.cs): one client connection, or one -i script.
// TDS 7.4 as MS-TDS describes it: prelogin (no encryption), login of sa, SQL batches, RPC calls of
// named procedures and of sp_executesql, transaction manager requests, result sets typed from the
// declared SQL Server types, output parameters, return status and errors. T-SQL that SQLite lacks:
// dbo. prefixes, 0x literals, CREATE DATABASE (and the logical names of ON and LOG ON), USE,
// CREATE PROCEDURE (kept in __procedures, its body run statement by statement, SELECT @p = expr
// and RETURN n), BACKUP and RESTORE.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

class Session : IDisposable
{
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static long transactions;

    readonly Stream net;
    readonly MemoryStream reply = new MemoryStream();
    readonly BinaryWriter w;
    SqliteConnection db;
    string database = "";
    byte[] transaction;

    class Param
    {
        public string Name;
        public bool Output;
        public object Value;
    }

    class Result
    {
        public string[] Names, Types;
        public List<object[]> Rows = new List<object[]>();
        public int Changes;
    }

    public Session(Stream net)
    {
        this.net = net;
        w = new BinaryWriter(reply);
    }

    public void Dispose()
    {
        if (transaction != null)
            Rollback();
        if (db != null)
            db.Dispose();
        if (net != null)
            net.Dispose();
    }

    #region TDS messages
    public void Run()
    {
        try
        {
            byte type;
            for (byte[] m; (m = Read(out type)) != null; Send())
            {
                switch (type)
                {
                    case 0x12: // PRELOGIN: version 10.50.1600, encryption not supported, no instance, no MARS
                        w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 10, 50, 6, 64, 0, 0, 2, 0, 0 });
                        break;
                    case 0x10:
                        Login(m);
                        break;
                    case 0x01: // SQL batch
                        Request(0xFD, () => Batch(Encoding.Unicode.GetString(m, Headers(m), m.Length - Headers(m)), null, 0xFD));
                        break;
                    case 0x03:
                        Rpc(m);
                        break;
                    case 0x0E:
                        TransactionRequest(BitConverter.ToUInt16(m, Headers(m)));
                        break;
                    case 0x06: // attention
                        // The attention is acknowledged with the attention flag. Each request
                        // finishes before the next read, so nothing is cancelled, whereas SQL
                        // Server stops the running batch.
                        Done(0xFD, 0x20, 0, 0);
                        break;
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            Dispose();
        }
    }

    /// <summary>Runs one batch of a -i script, printing its errors.</summary>
    public void Script(string batch)
    {
        if (db == null)
            Use("master", 911);
        if (batch.Trim() != "")
            Request(0xFD, () => Batch(batch, null, 0xFD));
        reply.SetLength(0);
    }

    byte[] Read(out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            if (!Fill(header))
            {
                type = 0;
                return null;
            }
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Fill(body))
            {
                type = 0;
                return null;
            }
            message.Write(body, 0, body.Length);
            type = header[0];
        } while ((header[1] & 1) == 0);
        return message.ToArray();
    }

    bool Fill(byte[] buffer)
    {
        for (int n = 0, read; n < buffer.Length; n += read)
            if ((read = net.Read(buffer, n, buffer.Length - n)) == 0)
                return false;
        return true;
    }

    /// <summary>Sends the reply as tabular result packets of at most 4096 bytes.</summary>
    void Send()
    {
        byte[] data = reply.ToArray();
        reply.SetLength(0);
        int at = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(4088, data.Length - at);
            byte[] packet = new byte[n + 8];
            packet[0] = 4;
            packet[1] = (byte)(at + n == data.Length ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = id++;
            Buffer.BlockCopy(data, at, packet, 8, n);
            net.Write(packet, 0, packet.Length);
            at += n;
        } while (at < data.Length);
    }

    static int Headers(byte[] m)
    {
        return BitConverter.ToInt32(m, 0);
    }

    void Login(byte[] m)
    {
        Func<int, string> field = at => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        byte[] password = new byte[BitConverter.ToUInt16(m, 46) * 2];
        for (int i = 0; i < password.Length; i++)
        {
            int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
            password[i] = (byte)(b << 4 | b >> 4);
        }
        try
        {
            // Only login sa with the --password value is accepted; SQL Server also has other SQL
            // and Windows logins.
            if (field(40) != "sa" || Encoding.Unicode.GetString(password) != Server.Password)
                throw new SqlError(18456, 14, "Login failed for user '" + field(40) + "'.");
            Use(field(68) == "" ? "master" : field(68), 4060);
            Token(0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
            Token(0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BVarchar(b, "SQL Server"); b.Write(new byte[] { 10, 50, 6, 64 }); });
            Done(0xFD, 0, 0, 0);
        }
        catch (SqlError e)
        {
            Error(e);
            Done(0xFD, 2, 0, 0);
        }
    }

    void Rpc(byte[] m)
    {
        int p = Headers(m);
        int length = BitConverter.ToUInt16(m, p);
        string proc = length == 0xFFFF ? (BitConverter.ToUInt16(m, p + 2) == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(m, p + 2, length * 2);
        p += (length == 0xFFFF ? 4 : 2 + length * 2) + 2;
        List<Param> args = new List<Param>();
        while (p < m.Length && m[p] != 0x80 && m[p] != 0xFF)
            args.Add(ReadParam(m, ref p));
        Request(0xFE, () =>
        {
            if (proc == "sp_executesql")
            {
                // @stmt, @params, then the parameters themselves
                Batch((string)args[0].Value, args.Skip(2).ToDictionary(a => a.Name, a => a.Value, StringComparer.OrdinalIgnoreCase), 0xFF);
                w.Write((byte)0x79);
                w.Write(0);
            }
            else
            {
                Call(proc, args);
            }
        });
    }

    void TransactionRequest(int request)
    {
        // 5 begins, 7 commits, 8 rolls back; the client learns the descriptor from ENVCHANGE 8, 9 or 10.
        Request(0xFD, () =>
        {
            byte[] old = transaction ?? new byte[0];
            // Any request other than 5 or 7, a save point included, rolls back here. In SQL Server
            // a save request sets a save point and keeps the transaction open.
            if (request == 5)
                Run("BEGIN", null);
            else if (request == 7)
                Run("COMMIT", null);
            else
                Rollback();
            // The descriptor is the 8 bytes of a process-wide counter, so each begin gets a new
            // one.
            transaction = request == 5 ? BitConverter.GetBytes(Interlocked.Increment(ref transactions)) : null;
            Token(0xE3, b =>
            {
                b.Write((byte)(request == 5 ? 8 : request == 7 ? 9 : 10));
                b.Write((byte)(request == 5 ? 8 : 0));
                b.Write(transaction ?? new byte[0]);
                b.Write((byte)(request == 5 ? 0 : old.Length));
                b.Write(request == 5 ? new byte[0] : old);
            });
        });
    }

    void Rollback()
    {
        transaction = null;
        try
        {
            Run("ROLLBACK", null);
        }
        catch (SqliteException)
        {
            // SQLite has already ended the transaction.
        }
    }

    /// <summary>Runs a request; an error becomes an ERROR token and ends it.</summary>
    void Request(byte done, Action run)
    {
        try
        {
            run();
            Done(done, 0, 0, 0);
        }
        catch (Exception e)
        {
            Error(e);
            Done(done, 2, 0, 0);
        }
    }

    static Param ReadParam(byte[] m, ref int p)
    {
        Param a = new Param { Name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2) };
        p += 1 + m[p] * 2;
        byte status = m[p++], type = m[p++], scale = 0;
        byte[] v;
        switch (type)
        {
            case 0xE7: // NVARCHAR
            case 0xA5: // VARBINARY
                int max = BitConverter.ToUInt16(m, p);
                p += type == 0xE7 ? 7 : 2;
                v = max == 0xFFFF ? Plp(m, ref p) : Chunk(m, ref p, 2);
                break;
            case 0x63: // NTEXT
            case 0x22: // IMAGE
                p += type == 0x63 ? 9 : 4;
                v = Chunk(m, ref p, 4);
                break;
            default: // INTN, BITN, FLTN, DATETIMN, GUID, DECIMALN, NUMERICN
                if (type == 0x6A || type == 0x6C)
                    scale = m[p + 2];
                p += type == 0x6A || type == 0x6C ? 3 : 1;
                v = Chunk(m, ref p, 1);
                break;
        }
        a.Output = (status & 1) != 0;
        // A parameter sent as DEFAULT takes the procedure's default.
        a.Value = (status & 2) != 0 ? null : v == null ? DBNull.Value : Decode(type, v, scale);
        return a;
    }

    static byte[] Chunk(byte[] m, ref int p, int size)
    {
        int n = size == 1 ? m[p] : size == 2 ? BitConverter.ToUInt16(m, p) : BitConverter.ToInt32(m, p);
        p += size;
        if (n == (size == 1 ? 0 : size == 2 ? 0xFFFF : -1))
            return null;
        byte[] v = new byte[n];
        Buffer.BlockCopy(m, p, v, 0, n);
        p += n;
        return v;
    }

    static byte[] Plp(byte[] m, ref int p)
    {
        p += 8;
        if (BitConverter.ToUInt64(m, p - 8) == ulong.MaxValue)
            return null;
        MemoryStream v = new MemoryStream();
        for (int n; (n = BitConverter.ToInt32(m, p)) != 0; p += n)
        {
            p += 4;
            v.Write(m, p, n);
        }
        p += 4;
        return v.ToArray();
    }

    static object Decode(byte type, byte[] v, byte scale)
    {
        switch (type)
        {
            case 0xE7:
            case 0x63:
                return Encoding.Unicode.GetString(v);
            case 0x26:
                return v.Length == 1 ? v[0] : v.Length == 2 ? BitConverter.ToInt16(v, 0) : v.Length == 4 ? BitConverter.ToInt32(v, 0) : (object)BitConverter.ToInt64(v, 0);
            case 0x68:
                return v[0] != 0;
            case 0x6D:
                return v.Length == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
            case 0x6F:
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) / 0.3));
            case 0x24:
                return new Guid(v);
            case 0x6A:
            case 0x6C:
                return new decimal(BitConverter.ToInt32(v, 1), BitConverter.ToInt32(v, 5), BitConverter.ToInt32(v, 9), v[0] == 0, scale);
            default:
                return v;
        }
    }
    #endregion

    #region Tokens
    void Token(byte token, Action<BinaryWriter> body)
    {
        MemoryStream data = new MemoryStream();
        body(new BinaryWriter(data));
        w.Write(token);
        w.Write((ushort)data.Length);
        w.Write(data.ToArray());
    }

    static void BVarchar(BinaryWriter b, string s)
    {
        b.Write((byte)s.Length);
        b.Write(Encoding.Unicode.GetBytes(s));
    }

    void Done(byte token, int status, int command, long count)
    {
        w.Write(token);
        w.Write((ushort)status);
        w.Write((ushort)command);
        w.Write(count);
    }

    void Error(Exception e)
    {
        SqlError error = e as SqlError;
        // SQLite errors reach the client as number 50000, class 16, with SQLite's last message
        // line, not with SQL Server's own numbers and texts.
        string message = e is SqliteException ? e.Message.Split('\n').Last().Trim() : e.Message;
        if (net == null)
            Console.WriteLine("Msg " + (error != null ? error.Number : 50000) + ": " + message);
        Token(0xAA, b =>
        {
            b.Write(error != null ? error.Number : 50000);
            b.Write((byte)1);
            b.Write((byte)(error != null ? error.Class : 16));
            b.Write((ushort)message.Length);
            b.Write(Encoding.Unicode.GetBytes(message));
            BVarchar(b, "SqlServer");
            BVarchar(b, "");
            b.Write(1);
        });
    }

    /// <summary>TYPE_INFO for a declared SQL Server type, or for the values of an expression.</summary>
    static byte[] TypeInfo(string declared, object sample)
    {
        // Types collapse to a few wire types. Date, datetime and smalldatetime all go out as
        // datetime, money as decimal(38,4), and every type not listed, varchar and char included,
        // as nvarchar(max). SQL Server sends each of these with its own type.
        string type = Regex.Match(declared.ToLowerInvariant(), @"^\w*").Value;
        if (type == "")
            type = sample is long || sample is int ? "bigint" : sample is double ? "float" : sample is byte[] ? "image" : "";
        Match scale = Regex.Match(declared, @",\s*(\d+)");
        switch (type)
        {
            case "int": return new byte[] { 0x26, 4 };
            case "bigint": case "integer": return new byte[] { 0x26, 8 };
            case "smallint": return new byte[] { 0x26, 2 };
            case "tinyint": return new byte[] { 0x26, 1 };
            case "bit": return new byte[] { 0x68, 1 };
            case "float": return new byte[] { 0x6D, 8 };
            case "real": return new byte[] { 0x6D, 4 };
            case "decimal": case "numeric": return new byte[] { 0x6A, 17, 38, (byte)(scale.Success ? int.Parse(scale.Groups[1].Value) : 0) };
            case "money": case "smallmoney": return new byte[] { 0x6A, 17, 38, 4 };
            case "datetime": case "smalldatetime": case "date": return new byte[] { 0x6F, 8 };
            case "uniqueidentifier": return new byte[] { 0x24, 16 };
            case "image": case "varbinary": case "binary": return new byte[] { 0xA5, 0xFF, 0xFF };
            default: return new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray();
        }
    }

    void Value(byte[] info, object v)
    {
        if (v == null || v is DBNull)
        {
            if (info[0] == 0xE7 || info[0] == 0xA5)
                w.Write(ulong.MaxValue);
            else
                w.Write((byte)0);
            return;
        }
        switch (info[0])
        {
            case 0x26:
                w.Write(info[1]);
                w.Write(BitConverter.GetBytes(Convert.ToInt64(v)), 0, info[1]);
                break;
            case 0x68:
                w.Write((byte)1);
                w.Write(Convert.ToBoolean(v));
                break;
            case 0x6D:
                w.Write(info[1]);
                if (info[1] == 4)
                    w.Write(Convert.ToSingle(v));
                else
                    w.Write(Convert.ToDouble(v));
                break;
            case 0x6A:
                decimal d = decimal.Truncate(Math.Round(Convert.ToDecimal(v), info[3]) * (decimal)Math.Pow(10, info[3]));
                int[] bits = decimal.GetBits(d);
                w.Write((byte)17);
                w.Write((byte)(d < 0 ? 0 : 1));
                w.Write(bits[0]);
                w.Write(bits[1]);
                w.Write(bits[2]);
                w.Write(0);
                break;
            case 0x6F:
                DateTime t = v is DateTime ? (DateTime)v : DateTime.Parse(v.ToString(), CultureInfo.InvariantCulture);
                w.Write((byte)8);
                w.Write((t.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            case 0x24:
                w.Write((byte)16);
                w.Write((v is Guid ? (Guid)v : new Guid(v.ToString())).ToByteArray());
                break;
            default: // PLP: total length, one chunk, terminator
                byte[] bytes = v as byte[] ?? (info[0] == 0xE7 ? Encoding.Unicode : Encoding.UTF8).GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0)
                {
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
                w.Write(0);
                break;
        }
    }

    void Write(Result r, byte done)
    {
        if (r.Names.Length == 0)
        {
            Done(done, 0x11, 0, r.Changes);
            return;
        }
        byte[][] info = new byte[r.Names.Length][];
        w.Write((byte)0x81);
        w.Write((ushort)info.Length);
        for (int i = 0; i < info.Length; i++)
        {
            info[i] = TypeInfo(r.Types[i], r.Rows.Select(row => row[i]).FirstOrDefault(v => !(v is DBNull)));
            w.Write(0);
            // Flags 1 mark every column nullable, whatever the table declares.
            w.Write((ushort)1);
            w.Write(info[i]);
            BVarchar(w, r.Names[i]);
        }
        foreach (object[] row in r.Rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < info.Length; i++)
                Value(info[i], row[i]);
        }
        Done(done, 0x11, 0xC1, r.Rows.Count);
    }
    #endregion

    #region SQL
    void Use(string name, int error)
    {
        string file = Server.FileOf(name);
        if (file == null)
            throw error == 4060
                ? new SqlError(4060, 11, "Cannot open database \"" + name + "\" requested by the login. The login failed.")
                : NoDatabase(name);
        if (db != null)
            db.Dispose();
        db = Server.Open(file);
        Token(0xE3, b => { b.Write((byte)1); BVarchar(b, name); BVarchar(b, database); });
        database = name;
    }

    static SqlError NoDatabase(string name)
    {
        return new SqlError(911, 16, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
    }

    /// <summary>The value of a T-SQL @variable.</summary>
    static object Variable(string name, IDictionary<string, object> vars)
    {
        object value;
        if (vars == null || !vars.TryGetValue(name, out value))
            throw new SqlError(137, 15, "Must declare the scalar variable \"" + name + "\".");
        return value;
    }

    void Batch(string sql, IDictionary<string, object> vars, byte done)
    {
        sql = Regex.Replace(sql, @"^\s*--.*$", "", RegexOptions.Multiline);
        sql = Regex.Replace(sql, @"\[?\bdbo\]?\.", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\b0x([0-9A-Fa-f]*)\b", "X'$1'");
        // CREATE PROCEDURE only stores the text, so its body is not checked until it is called;
        // SQL Server parses it when it is created.
        Match proc = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+([^\s(]+)\s*\(?(.*?)\)?\s+AS\s+(.*)$", Options);
        if (proc.Success)
        {
            Run("CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT)", null);
            Run("INSERT OR REPLACE INTO __procedures VALUES (@name, @params, @body)", new Dictionary<string, object> {
                { "@name", proc.Groups[1].Value.Trim('[', ']') }, { "@params", proc.Groups[2].Value }, { "@body", proc.Groups[3].Value } });
            return;
        }
        foreach (string statement in Split(sql, ';'))
            if (statement.Trim() != "")
                Statement(statement.Trim(), vars, done);
    }

    void Statement(string sql, IDictionary<string, object> vars, byte done)
    {
        Match x;
        if ((x = Regex.Match(sql, @"^CREATE\s+DATABASE\s+(\S+)(?:\s+ON\s+\(\s*NAME\s*=\s*([^\s,)]+).*\bLOG\s+ON\s+\(\s*NAME\s*=\s*([^\s,)]+).*)?$", Options)).Success)
        {
            string name = x.Groups[1].Value.Trim('[', ']');
            if (Server.FileOf(name) != null)
                throw new SqlError(1801, 16, "Database '" + name + "' already exists. Choose a different database name.");
            string file = Path.Combine(Server.Data, name + ".db");
            // A leftover file with the new database's name is deleted rather than reported.
            File.Delete(file);
            Server.Register(name, file);
            if (x.Groups[2].Success)
            {
                using (SqliteConnection created = Server.Open(file))
                    LogicalNames(created, Arg(x.Groups[2].Value, null), Arg(x.Groups[3].Value, null));
            }
        }
        else if ((x = Regex.Match(sql, @"^USE\s+(\S+)$", Options)).Success)
        {
            Use(x.Groups[1].Value.Trim('[', ']'), 911);
        }
        else if ((x = Regex.Match(sql, @"^BACKUP\s+DATABASE\s+(\S+)\s+TO\s+DISK\s*=\s*(\S+)$", Options)).Success)
        {
            Backup(Arg(x.Groups[1].Value, vars), Arg(x.Groups[2].Value, vars));
        }
        else if ((x = Regex.Match(sql, @"^RESTORE\s+FILELISTONLY\s+FROM\s+DISK\s*=\s*(\S+)$", Options)).Success)
        {
            Write(FileList(Arg(x.Groups[1].Value, vars)), done);
            return;
        }
        else if ((x = Regex.Match(sql, @"^RESTORE\s+DATABASE\s+(\S+)\s+FROM\s+DISK\s*=\s*(\S+)\s+WITH\s+(.*)$", Options)).Success)
        {
            Restore(Arg(x.Groups[1].Value, vars), Arg(x.Groups[2].Value, vars), x.Groups[3].Value, vars);
        }
        else
        {
            Write(Run(sql, vars), done);
            return;
        }
        Done(done, 0x01, 0, 0);
    }

    /// <summary>A name, string or @variable of BACKUP and RESTORE; a backslash is a folder separator.</summary>
    static string Arg(string token, IDictionary<string, object> vars)
    {
        return (token.StartsWith("@") ? Convert.ToString(Variable(token, vars)) : token.Trim('\'', '[', ']')).Replace('\\', '/');
    }

    /// <summary>A database's logical file names, kept in its file (from CREATE DATABASE, RESTORE or BACKUP).</summary>
    void LogicalNames(SqliteConnection database, string data, string log)
    {
        Run("CREATE TABLE __backup_files (LogicalName nvarchar(128), PhysicalName nvarchar(260), Type char(1))", null, database);
        Run("INSERT INTO __backup_files VALUES (@name, '', 'D'), (@log, '', 'L')", new Dictionary<string, object> { { "@name", data }, { "@log", log } }, database);
    }

    /// <summary>BACKUP DATABASE: a copy of the database holding its logical file names (by default its name and name_log).</summary>
    void Backup(string name, string file)
    {
        string source = Server.FileOf(name);
        if (source == null)
            throw NoDatabase(name);
        File.Delete(file);
        using (SqliteConnection connection = Server.Open(source))
            Run("VACUUM INTO @file", new Dictionary<string, object> { { "@file", file } }, connection);
        using (SqliteConnection backup = Server.Open(file))
        {
            if (Run("SELECT name FROM sqlite_master WHERE name = '__backup_files'", null, backup).Rows.Count == 0)
                LogicalNames(backup, name, name + "_log");
            Run("UPDATE __backup_files SET PhysicalName = @file", new Dictionary<string, object> { { "@file", source } }, backup);
        }
    }

    /// <summary>RESTORE FILELISTONLY: the backup's files, data file first.</summary>
    Result FileList(string file)
    {
        if (!File.Exists(file))
            throw new SqlError(3201, 16, "Cannot open backup device '" + file + "'. Operating system error 2(The system cannot find the file specified.).");
        using (SqliteConnection backup = Server.Open(file))
            return Run("SELECT LogicalName, PhysicalName, Type FROM __backup_files ORDER BY Type", null, backup);
    }

    /// <summary>RESTORE DATABASE ... WITH MOVE logical TO path, ...: the database created or replaced at the data path,
    /// keeping the backup's logical file names.</summary>
    void Restore(string name, string file, string with, IDictionary<string, object> vars)
    {
        Result files = FileList(file);
        string data = Path.Combine(Server.Data, name + ".db");
        // Only a MOVE of the data file changes anything, and a log MOVE is only checked for its
        // logical name. Other WITH options are ignored, and an existing database of that name is
        // overwritten even without REPLACE.
        foreach (Match move in Regex.Matches(with, @"MOVE\s+(\S+)\s+TO\s+([^\s,]+)", Options))
        {
            string logical = Arg(move.Groups[1].Value, vars);
            object[] row = files.Rows.FirstOrDefault(r => logical.Equals((string)r[0], StringComparison.OrdinalIgnoreCase));
            if (row == null)
                throw new SqlError(3234, 16, "Logical file '" + logical + "' is not part of database '" + name + "'. Use RESTORE FILELISTONLY to list the logical file names.");
            if ((string)row[2] == "D")
                data = Arg(move.Groups[2].Value, vars);
        }
        File.Copy(file, data, true);
        Server.Register(name, data);
    }

    /// <summary>Runs a stored procedure: parameters bound by name, the body statement by statement.</summary>
    void Call(string name, List<Param> args)
    {
        Result proc;
        try
        {
            proc = Run("SELECT params, body FROM __procedures WHERE name = @name", new Dictionary<string, object> { { "@name", name.Trim('[', ']') } });
        }
        catch (SqliteException)
        {
            proc = new Result();
        }
        if (proc.Rows.Count == 0)
            throw new SqlError(2812, 16, "Could not find stored procedure '" + name + "'.");
        Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string declaration in Split((string)proc.Rows[0][0], ','))
        {
            Match x = Regex.Match(declaration.Trim(), @"^(@\w+)\s+(\w+(?:\s*\([^)]*\))?)(?:\s*=\s*(\S+))?", Options);
            if (!x.Success)
                continue;
            Param a = args.FirstOrDefault(p => p.Value != null && string.Equals(p.Name, x.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            vars[x.Groups[1].Value] = a != null ? a.Value : x.Groups[3].Success ? Literal(x.Groups[3].Value) : DBNull.Value;
            types[x.Groups[1].Value] = x.Groups[2].Value;
        }
        int status = 0;
        foreach (string statement in Split((string)proc.Rows[0][1], ';').Select(s => s.Trim()))
        {
            // RETURN accepts only an integer literal. Any other form goes to SQLite as a
            // statement, while SQL Server accepts any integer expression.
            Match x = Regex.Match(statement, @"^RETURN(?:\s+\(?\s*(-?\d+)\s*\)?)?$", Options);
            if (x.Success)
            {
                status = x.Groups[1].Success ? int.Parse(x.Groups[1].Value) : 0;
                break;
            }
            if ((x = Regex.Match(statement, @"^SELECT\s+(@\w+\s*=.*)$", Options)).Success)
                Assign(x.Groups[1].Value, vars);
            else if (statement != "")
                Statement(statement, vars, 0xFF);
        }
        w.Write((byte)0x79);
        w.Write(status);
        for (int i = 0; i < args.Count; i++)
        {
            object value;
            if (!args[i].Output || !vars.TryGetValue(args[i].Name, out value))
                continue;
            string type;
            byte[] info = TypeInfo(types.TryGetValue(args[i].Name, out type) ? type : "", value);
            w.Write((byte)0xAC);
            w.Write((ushort)i);
            BVarchar(w, args[i].Name);
            w.Write((byte)1);
            w.Write(0);
            w.Write((ushort)1);
            w.Write(info);
            Value(info, value);
        }
    }

    /// <summary>SELECT @a = expr, @b = expr [FROM ...]: the last row sets the variables.</summary>
    void Assign(string list, IDictionary<string, object> vars)
    {
        Match from = Regex.Match(Mask(list), @"\bFROM\b", RegexOptions.IgnoreCase);
        int end = from.Success ? from.Index : list.Length;
        List<string> names = new List<string>(), expressions = new List<string>();
        foreach (string item in Split(list.Substring(0, end), ','))
        {
            names.Add(item.Substring(0, item.IndexOf('=')).Trim());
            expressions.Add(item.Substring(item.IndexOf('=') + 1));
        }
        Result r = Run("SELECT " + string.Join(",", expressions) + " " + list.Substring(end), vars);
        if (r.Rows.Count > 0)
            for (int i = 0; i < names.Count; i++)
                vars[names[i]] = r.Rows[r.Rows.Count - 1][i];
    }

    static object Literal(string s)
    {
        long n;
        if (long.TryParse(s, out n))
            return n;
        return s.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? DBNull.Value : (object)s.Trim('\'');
    }

    /// <summary>Runs one statement in SQLite, its @variables bound from vars.</summary>
    Result Run(string sql, IDictionary<string, object> vars, SqliteConnection connection = null)
    {
        using (SqliteCommand command = new SqliteCommand(sql, connection ?? db))
        {
            foreach (Match p in Regex.Matches(Regex.Replace(sql, "'[^']*'", ""), @"@\w+"))
            {
                if (command.Parameters.Contains(p.Value))
                    continue;
                object value = Variable(p.Value, vars);
                if (value is DateTime)
                    value = ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff");
                else if (value is Guid)
                    value = value.ToString();
                else if (value is decimal)
                    value = (double)(decimal)value;
                command.Parameters.Add(new SqliteParameter(p.Value, value));
            }
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                Result r = new Result { Names = new string[reader.FieldCount], Types = new string[reader.FieldCount] };
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    r.Names[i] = reader.GetName(i);
                    r.Types[i] = reader.GetDataTypeName(i) ?? "";
                }
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    r.Rows.Add(row);
                }
                reader.Close();
                r.Changes = reader.RecordsAffected;
                return r;
            }
        }
    }

    /// <summary>The text with quoted names, strings and parenthesised parts blanked out.</summary>
    static string Mask(string s)
    {
        char[] m = s.ToCharArray();
        char quote = '\0';
        int depth = 0;
        for (int i = 0; i < m.Length; i++)
        {
            if (quote != '\0')
            {
                if (s[i] == quote)
                    quote = '\0';
                else
                    m[i] = '_';
            }
            else if (s[i] == '\'' || s[i] == '"')
                quote = s[i];
            else if (s[i] == '[')
                quote = ']';
            else if (s[i] == '(')
                depth++;
            else if (s[i] == ')')
                depth--;
            else if (depth > 0)
                m[i] = '_';
        }
        return new string(m);
    }

    static List<string> Split(string s, char separator)
    {
        string m = Mask(s);
        List<string> parts = new List<string>();
        for (int i = 0, start = 0; i <= s.Length; i++)
        {
            if (i == s.Length || m[i] == separator)
            {
                parts.Add(s.Substring(start, i - start));
                start = i + 1;
            }
        }
        return parts;
    }
    #endregion
}
