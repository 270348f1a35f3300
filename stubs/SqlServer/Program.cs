// Stand-in for Microsoft SQL Server, which can't be had on this machine: it speaks the part of the
// TDS protocol that the site's System.Data.SqlClient uses (PRELOGIN, LOGIN7, SQL batches and
// sp_executesql calls) and hands the SQL to an in-memory SQLite database, rewriting the few
// T-SQL forms that SQLite lacks.
// Usage: SqlServer PORT [file.sql ...]   (the files are run in order before it listens)
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static class Program
{
    /// <summary>
    /// One in-memory SQLite database serves every connection and lasts only while the process runs,
    /// so a change made through one connection is seen by all others. SQL Server keeps its
    /// databases on disk and apart.
    /// </summary>
    static readonly SqliteConnection Db = new SqliteConnection("Data Source=:memory:");
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    const int PacketSize = 4096;

    static void Main(string[] args)
    {
        Db.Open();
        Db.CreateFunction("like", (string? pattern, string? value) => pattern == null || value == null ? (bool?)null : Like(pattern, value));
        Db.CreateFunction("isnumeric", (string? value) => value != null && value.Trim().Length > 0 &&
            double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _) ? 1 : 0);
        foreach (var file in args.Skip(1))
        {
            using var cmd = Db.CreateCommand();
            cmd.CommandText = Rewrite(File.ReadAllText(file));
            cmd.ExecuteNonQuery();
        }
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                while (true)
                {
                    var (type, status, data) = ReadMessage(stream);
                    var reply = new MemoryStream();
                    var w = new BinaryWriter(reply, Encoding.Unicode);
                    // The reset flag is only acknowledged here. SQL Server would also clear the
                    // session's settings and temporary objects.
                    if ((status & 0x08) != 0) EnvChange(w, 18, new byte[] { 0, 0 });
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: Login(w, data); break;
                        case 0x01: Execute(w, Encoding.Unicode.GetString(data, SkipHeaders(data), data.Length - SkipHeaders(data)), new(), false); break;
                        case 0x03: Rpc(w, data); break;
                        // An attention is only acknowledged, because each request has already run
                        // to the end before the next message is read. SQL Server would cancel the
                        // running request.
                        case 0x06: Done(w, 0xFD, 0x20, 0); break;
                        // Any other message type closes the connection in this stub, for example a
                        // transaction manager request, which SQL Server would answer.
                        default: return;
                    }
                    WriteMessage(stream, reply.ToArray());
                }
            }
            catch (Exception e) when (e is not EndOfStreamException && e is not IOException)
            {
                Console.Error.WriteLine("Connection dropped: " + e.Message);
            }
            catch (Exception) { }
        }
    }

    static (byte, byte, byte[]) ReadMessage(Stream s)
    {
        var body = new MemoryStream();
        byte type, status;
        do
        {
            var head = ReadExactly(s, 8);
            type = head[0];
            status = head[1];
            body.Write(ReadExactly(s, (head[2] << 8 | head[3]) - 8));
        } while ((status & 0x01) == 0);
        return (type, status, body.ToArray());
    }

    static byte[] ReadExactly(Stream s, int count)
    {
        var buffer = new byte[count];
        s.ReadExactly(buffer);
        return buffer;
    }

    static void WriteMessage(Stream s, byte[] payload)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(PacketSize - 8, payload.Length - offset);
            bool last = offset + n == payload.Length;
            s.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x33, id++, 0 });
            s.Write(payload, offset, n);
            offset += n;
        } while (offset < payload.Length);
    }

    static void PreLogin(BinaryWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS: each as token, offset and length.
        byte[][] values = { new byte[] { 16, 0, 0x10, 0x00, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        int offset = 4 * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            w.Write(new byte[] { (byte)(i == 3 ? 4 : i), (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length });
            offset += values[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var v in values) w.Write(v);
    }

    /// <summary>
    /// This stub accepts any login name and password, unlike SQL Server, which rejects an unknown
    /// login with an error. The database named in the login is only echoed back, and every query
    /// runs on the one shared database.
    /// </summary>
    static void Login(BinaryWriter w, byte[] data)
    {
        int at = BitConverter.ToUInt16(data, 68), length = BitConverter.ToUInt16(data, 70);
        string database = length > 0 ? Encoding.Unicode.GetString(data, at, length * 2) : "master";
        var ack = new MemoryStream();
        var a = new BinaryWriter(ack, Encoding.Unicode);
        a.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
        BVarChar(a, "SQL Server stand-in");
        a.Write(new byte[] { 16, 0, 0, 0 });
        w.Write((byte)0xAD);
        w.Write((ushort)ack.Length);
        w.Write(ack.ToArray());
        EnvChange(w, 1, BVarCharBytes(database).Concat(BVarCharBytes("master")).ToArray());
        EnvChange(w, 7, new byte[] { 5 }.Concat(Collation).Concat(new byte[] { 0 }).ToArray());
        EnvChange(w, 4, BVarCharBytes(PacketSize.ToString()).Concat(BVarCharBytes("4096")).ToArray());
        Done(w, 0xFD, 0, 0);
    }

    static void EnvChange(BinaryWriter w, byte type, byte[] values)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(values.Length + 1));
        w.Write(type);
        w.Write(values);
    }

    static byte[] BVarCharBytes(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    static void BVarChar(BinaryWriter w, string s) => w.Write(BVarCharBytes(s));

    static int SkipHeaders(byte[] data) => BitConverter.ToInt32(data, 0);

    static void Rpc(BinaryWriter w, byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
        r.BaseStream.Position = SkipHeaders(data);
        int nameLength = r.ReadUInt16();
        string proc = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16();
        var values = new List<(string, object?)>();
        while (r.BaseStream.Position < data.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            values.Add((name, ReadValue(r)));
        }
        // Only sp_executesql, called by name or by its id 10, is run. SQL Server would run other
        // stored procedures too, but here they get an error.
        if (proc != "#10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            Error(w, "Procedure " + proc + " is not supported by the stand-in.");
            Done(w, 0xFE, 0x02, 0);
            return;
        }
        Execute(w, (string)values[0].Item2!, values.Skip(2).ToList(), true);
    }

    // Reads one parameter: its TYPE_INFO, then its value (null for NULL).
    static object? ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: // INTN, BITN, FLTN, DATETIMN, GUID
                {
                    r.ReadByte();
                    int n = r.ReadByte();
                    if (n == 0) return null;
                    var b = r.ReadBytes(n);
                    return type switch
                    {
                        0x68 => b[0] != 0,
                        0x6D => n == 8 ? BitConverter.ToDouble(b) : BitConverter.ToSingle(b),
                        0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3),
                        0x24 => new Guid(b).ToString(),
                        _ => n switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                    };
                }
            case 0x6A: case 0x6C: // DECIMALN, NUMERICN
                {
                    r.ReadByte(); r.ReadByte();
                    byte scale = r.ReadByte();
                    int n = r.ReadByte();
                    if (n == 0) return null;
                    bool positive = r.ReadByte() == 1;
                    var m = new int[4];
                    for (int i = 0; i < (n - 1) / 4; i++) m[i] = r.ReadInt32();
                    return new decimal(m[0], m[1], m[2], !positive, scale);
                }
            case 0xE7: case 0xA7: case 0xA5: case 0xAD: case 0xEF: case 0xAF: // (N)VARCHAR, VARBINARY, BINARY, (N)CHAR
                {
                    int max = r.ReadUInt16();
                    bool text = type != 0xA5 && type != 0xAD;
                    if (text) r.ReadBytes(5);
                    byte[]? b;
                    if (max == 0xFFFF) b = ReadPlp(r);
                    else
                    {
                        int n = r.ReadUInt16();
                        b = n == 0xFFFF ? null : r.ReadBytes(n);
                    }
                    if (b == null || !text) return b;
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                }
            case 0x63: case 0x23: // NTEXT, TEXT
                {
                    r.ReadInt32();
                    r.ReadBytes(5);
                    int n = r.ReadInt32();
                    if (n == -1) return null;
                    var b = r.ReadBytes(n);
                    return type == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                }
            default:
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
        }
    }

    static byte[]? ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var b = new MemoryStream();
        for (int n; (n = r.ReadInt32()) != 0;) b.Write(r.ReadBytes(n));
        return b.ToArray();
    }

    // Runs SQL on SQLite and writes its results; a failing statement gives an ERROR token instead.
    static void Execute(BinaryWriter output, string sql, List<(string, object?)> parameters, bool rpc)
    {
        Console.Error.WriteLine(sql);
        var body = new MemoryStream();
        var w = new BinaryWriter(body, Encoding.Unicode);
        try
        {
            int affected;
            lock (Db)
            {
                using var cmd = Db.CreateCommand();
                cmd.CommandText = Rewrite(sql);
                foreach (var (name, value) in parameters)
                    cmd.Parameters.AddWithValue(name, value is decimal d ? (d == decimal.Truncate(d) ? (object)(long)d : (double)d) : value ?? DBNull.Value);
                using var reader = cmd.ExecuteReader();
                do
                {
                    if (reader.FieldCount == 0) continue;
                    var rows = new List<object[]>();
                    var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    var kinds = new char[declared.Length];
                    var scales = new int[declared.Length];
                    w.Write((byte)0x81);
                    w.Write((ushort)kinds.Length);
                    for (int i = 0; i < kinds.Length; i++)
                    {
                        var values = rows.Select(row => row[i]).Where(v => v is not DBNull);
                        kinds[i] = Kind(declared[i], values.FirstOrDefault());
                        if (kinds[i] == 'N') scales[i] = values.Select(v => decimal.GetBits(Convert.ToDecimal(v, CultureInfo.InvariantCulture))[3] >> 16 & 0xFF).DefaultIfEmpty(0).Max();
                        ColumnMetadata(w, kinds[i], scales[i], reader.GetName(i));
                    }
                    foreach (var row in rows)
                    {
                        w.Write((byte)0xD1);
                        for (int i = 0; i < kinds.Length; i++) WriteValue(w, kinds[i], scales[i], row[i]);
                    }
                    Done(w, rpc ? (byte)0xFF : (byte)0xFD, 0x11, rows.Count);
                } while (reader.NextResult());
                affected = reader.RecordsAffected;
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(0);
                Done(w, 0xFE, 0, 0);
            }
            else Done(w, 0xFD, (ushort)(affected >= 0 ? 0x10 : 0), Math.Max(affected, 0));
        }
        catch (Exception e)
        {
            body.SetLength(0);
            Error(w, e.Message);
            Done(w, rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
        }
        w.Flush();
        output.Write(body.ToArray());
    }

    // The TDS type of a column: from the type its table declares, else from its first value.
    static char Kind(string declared, object? sample)
    {
        string t = declared.ToLowerInvariant();
        // Columns that SQLite gives one of its own types, or no declared type, are typed from
        // their first non-null value. Such a column can therefore be reported with another type
        // than SQL Server would give it.
        if (t is "integer" or "real" or "text" or "blob" or "")
            return sample switch { long => 'L', double => 'F', byte[] => 'B', _ => 'S' };
        if (t.Contains("bit")) return 'b';
        if (t.Contains("bigint")) return 'L';
        if (t.Contains("int")) return 'I';
        if (t.Contains("numeric") || t.Contains("decimal")) return 'N';
        if (t.Contains("binary") || t.Contains("image")) return 'B';
        if (t.Contains("date") || t.Contains("time")) return 'D';
        if (t.Contains("float") || t.Contains("real") || t.Contains("double")) return 'F';
        return 'S';
    }

    static void ColumnMetadata(BinaryWriter w, char kind, int scale, string name)
    {
        w.Write(0);
        w.Write((ushort)0x0001);
        switch (kind)
        {
            case 'S': w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
            case 'B': w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
            case 'N': w.Write(new byte[] { 0x6C, 17, 38, (byte)scale }); break;
            default: w.Write(kind switch { 'b' => new byte[] { 0x68, 1 }, 'I' => new byte[] { 0x26, 4 }, 'L' => new byte[] { 0x26, 8 }, 'F' => new byte[] { 0x6D, 8 }, _ => new byte[] { 0x6F, 8 } }); break;
        }
        BVarChar(w, name);
    }

    static void WriteValue(BinaryWriter w, char kind, int scale, object value)
    {
        if (value is DBNull)
        {
            if (kind == 'S' || kind == 'B') w.Write(ulong.MaxValue);
            else w.Write((byte)0);
            return;
        }
        var c = CultureInfo.InvariantCulture;
        switch (kind)
        {
            case 'S': case 'B':
                var b = kind == 'S' ? Encoding.Unicode.GetBytes(Convert.ToString(value, c)!) : value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, c)!);
                w.Write((ulong)b.Length);
                if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                w.Write(0);
                break;
            case 'b': w.Write((byte)1); w.Write((byte)(Convert.ToInt64(value, c) != 0 ? 1 : 0)); break;
            case 'I': w.Write((byte)4); w.Write(Convert.ToInt32(value, c)); break;
            case 'L': w.Write((byte)8); w.Write(Convert.ToInt64(value, c)); break;
            case 'F': w.Write((byte)8); w.Write(Convert.ToDouble(value, c)); break;
            case 'N':
                var d = Convert.ToDecimal(value, c);
                var bits = decimal.GetBits(decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, scale)));
                w.Write((byte)17);
                w.Write((byte)(d >= 0 ? 1 : 0));
                w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]); w.Write(0);
                break;
            default:
                var t = DateTime.Parse(Convert.ToString(value, c)!, c);
                w.Write((byte)8);
                w.Write((t.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                break;
        }
    }

    static void Done(BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0xC1);
        w.Write(count);
    }

    static void Error(BinaryWriter w, string message)
    {
        var e = new MemoryStream();
        var x = new BinaryWriter(e, Encoding.Unicode);
        x.Write(50000);
        x.Write((byte)1);
        x.Write((byte)16);
        x.Write((ushort)message.Length);
        x.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(x, "stand-in");
        BVarChar(x, "");
        x.Write(1);
        w.Write((byte)0xAA);
        w.Write((ushort)e.Length);
        w.Write(e.ToArray());
    }

    // The T-SQL forms that the project's SQL uses and SQLite lacks.
    static string Rewrite(string sql)
    {
        sql = Regex.Replace(sql, @"\(\s*max\s*\)", " blob", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
        for (int at; (at = sql.IndexOf("CONVERT(", StringComparison.OrdinalIgnoreCase)) >= 0;)
        {
            var args = new List<string>();
            int depth = 0, start = at + 8, i = start;
            for (; depth >= 0; i++)
            {
                char ch = sql[i];
                if (ch == '\'') i = sql.IndexOf('\'', i + 1) is int end && end > 0 ? end : sql.Length - 1;
                else if (ch == '(') depth++;
                else if (ch == ')') depth--;
                if ((ch == ',' && depth == 0) || depth < 0)
                {
                    args.Add(sql[start..i].Trim());
                    start = i + 1;
                }
            }
            // Any CONVERT style other than 104 is dropped and becomes a plain CAST. SQL Server
            // formats by the style, so style 103, for example, gives dd/mm/yyyy.
            string replacement = args.Count == 3 && args[2] == "104"
                ? "strftime('%d.%m.%Y', " + args[1] + ")"
                : "CAST(" + args[1] + " AS " + args[0] + ")";
            sql = sql[..at] + replacement + sql[i..];
        }
        return sql;
    }

    static readonly Dictionary<string, Regex> Patterns = new();

    // T-SQL LIKE: % and _ wildcards, [abc], [a-z] and [^...] classes, case-insensitive.
    static bool Like(string pattern, string value)
    {
        if (!Patterns.TryGetValue(pattern, out var regex))
        {
            var p = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char ch = pattern[i];
                int close = ch == '[' ? pattern.IndexOf(']', i + 2) : -1;
                if (ch == '%') p.Append(".*");
                else if (ch == '_') p.Append('.');
                else if (close > 0)
                {
                    p.Append('[').Append(pattern[(i + 1)..close].Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                    i = close;
                }
                else p.Append(Regex.Escape(ch.ToString()));
            }
            Patterns[pattern] = regex = new Regex(p.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
        return regex.IsMatch(value);
    }
}
