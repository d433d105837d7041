// STAND-IN DE SQL SERVER PARA PRUEBAS. No es SQL Server: es un programa pequeño que habla
// la parte de TDS (especificación pública MS-TDS) que Microsoft.Data.SqlClient usa con el
// colector (Collector) y pasa cada consulta a PostgreSQL con Npgsql. Sin TLS, solo
// autenticación SQL (usuario, contraseña y base se entregan a PostgreSQL), lotes SQL y
// sp_executesql con parámetros NVARCHAR y DATETIME. La única T-SQL que reescribe es
// SELECT TOP n; ISNULL sale de la función que crea schema.sql.
//
// Uso: sqlserver-standin [--port N] [--pg-host H] [--pg-port N]
// (o STANDIN_PORT, STANDIN_PG_HOST, STANDIN_PG_PORT). --port 0 toma un puerto libre; la
// primera línea de stdout dice cuál.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        string Setting(string flag, string env, string fallback)
        {
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(env) ?? fallback;
        }
        int port = int.Parse(Setting("--port", "STANDIN_PORT", "14330"), CultureInfo.InvariantCulture);
        string pgHost = Setting("--pg-host", "STANDIN_PG_HOST", "localhost");
        int pgPort = int.Parse(Setting("--pg-port", "STANDIN_PG_PORT", "5432"), CultureInfo.InvariantCulture);

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"sqlserver-standin escuchando en el puerto {((IPEndPoint)listener.LocalEndpoint).Port}, PostgreSQL en {pgHost}:{pgPort}");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => new TdsSession(client, pgHost, pgPort).RunAsync());
        }
    }
}

/// <summary>Una conexión TDS: PRELOGIN, LOGIN7 y después lotes y RPC hasta que el cliente cierra.</summary>
internal sealed class TdsSession(TcpClient client, string pgHost, int pgPort)
{
    private const byte TabularResult = 0x04;
    internal static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    private NetworkStream stream = null!;
    private NpgsqlConnection? pg;
    private int packetSize = 4096;
    private byte packetId;

    public async Task RunAsync()
    {
        using (client)
        {
            try
            {
                stream = client.GetStream();
                while (await ReadMessageAsync() is var (type, payload) && type >= 0)
                {
                    switch (type)
                    {
                        case 0x12: await SendAsync(PreloginResponse()); break;
                        case 0x10: if (!await LoginAsync(payload)) return; break;
                        case 0x01 when pg is not null: await BatchAsync(payload); break;
                        case 0x03 when pg is not null: await RpcAsync(payload); break;
                        case 0x06: await SendAsync(new TdsWriter().Done(0xFD, 0x0020, 0, 0).ToArray()); break;
                        // Any other message type ends the connection without a reply, where SQL
                        // Server would handle it. This includes transaction manager requests, bulk
                        // load, and a batch or RPC sent before a successful login.
                        default: return;
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            finally { pg?.Dispose(); }
        }
    }

    private async Task<(int, byte[])> ReadMessageAsync()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        int type;
        while (true)
        {
            if (!await ReadExactAsync(header)) return (-1, []);
            type = header[0];
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!await ReadExactAsync(body)) return (-1, []);
            message.Write(body);
            if ((header[1] & 0x01) != 0) break; // EOM
        }
        return (type, message.ToArray());
    }

    private async Task<bool> ReadExactAsync(byte[] buffer)
    {
        try { await stream.ReadExactlyAsync(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    private async Task SendAsync(byte[] data)
    {
        int chunk = packetSize - 8, offset = 0;
        do
        {
            int n = Math.Min(chunk, data.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = TabularResult;
            packet[1] = (byte)(offset + n >= data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = ++packetId;
            Array.Copy(data, offset, packet, 8, n);
            await stream.WriteAsync(packet);
            offset += n;
        } while (offset < data.Length);
    }

    /// <summary>
    /// The encryption option always reports that encryption is not supported, so TLS is never
    /// negotiated; SQL Server supports encryption and can require it.
    /// </summary>
    private static byte[] PreloginResponse()
    {
        // VERSION, ENCRYPTION (no soportado: sin TLS), INSTOPT, MARS y el terminador.
        (byte token, byte[] data)[] options =
        [
            (0x00, [16, 0, 0x07, 0xD0, 0, 0]),
            (0x01, [0x02]),
            (0x02, [0x00]),
            (0x04, [0x00]),
        ];
        var w = new TdsWriter();
        int offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            w.U8(token).U16BigEndian(offset).U16BigEndian(data.Length);
            offset += data.Length;
        }
        w.U8(0xFF);
        foreach (var (_, data) in options) w.Bytes(data);
        return w.ToArray();
    }

    private async Task<bool> LoginAsync(byte[] p)
    {
        int U16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at));
        string Text(int at) => Encoding.Unicode.GetString(p, U16(at), U16(at + 2) * 2);
        // La contraseña viaja con el ofuscado de LOGIN7 (nibbles intercambiados y XOR 0xA5): se deshace.
        var raw = p.AsSpan(U16(44), U16(46) * 2).ToArray();
        for (int i = 0; i < raw.Length; i++) { int b = raw[i] ^ 0xA5; raw[i] = (byte)(((b & 0x0F) << 4) | (b >> 4)); }
        string user = Text(40), password = Encoding.Unicode.GetString(raw), database = Text(68);
        int requested = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8));

        // Integrated authentication is always refused with error 18452, unlike SQL Server, which
        // can accept it. SQL logins are not checked against server logins: the user, password and
        // database go straight to PostgreSQL.
        if ((p[25] & 0x80) != 0)
            return await LoginFailedAsync(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.");
        var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
        {
            Host = pgHost, Port = pgPort, Username = user, Password = password,
            Database = database.Length > 0 ? database : null, Pooling = false
        }.ConnectionString);
        try { await connection.OpenAsync(); }
        catch (Exception e)
        {
            await connection.DisposeAsync();
            Console.Error.WriteLine($"sqlserver-standin: login de '{user}' rechazado: {e.Message}");
            return e is PostgresException { SqlState: "3D000" }
                ? await LoginFailedAsync(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.")
                : await LoginFailedAsync(18456, $"Login failed for user '{user}'.");
        }
        pg = connection;
        var w = new TdsWriter();
        w.EnvChange(1, TdsWriter.BVarChar(database), TdsWriter.BVarChar("master"));
        w.EnvChange(7, [(byte)Collation.Length, .. Collation], [0]);
        const string product = "sqlserver-standin";
        w.U8(0xAD).U16(1 + 4 + 1 + product.Length * 2 + 4).U8(1).Bytes([0x74, 0x00, 0x00, 0x04])
            .Bytes(TdsWriter.BVarChar(product)).Bytes([16, 0, 0x07, 0xD0]);
        int size = requested > 512 ? Math.Min(requested, 32767) : 4096;
        w.EnvChange(4, TdsWriter.BVarChar(size.ToString(CultureInfo.InvariantCulture)), TdsWriter.BVarChar("4096"));
        w.Done(0xFD, 0, 0, 0);
        await SendAsync(w.ToArray());
        packetSize = size;
        return true;
    }

    private async Task<bool> LoginFailedAsync(int number, string message)
    {
        await SendAsync(new TdsWriter().Error(number, 14, message).Done(0xFD, 0x0002, 0, 0).ToArray());
        return false;
    }

    private async Task BatchAsync(byte[] p)
    {
        int headers = BinaryPrimitives.ReadInt32LittleEndian(p);
        await ExecuteAsync(Encoding.Unicode.GetString(p, headers, p.Length - headers), [], rpc: false);
    }

    private async Task RpcAsync(byte[] p)
    {
        var r = new TdsReader(p, BinaryPrimitives.ReadInt32LittleEndian(p));
        int nameLength = r.U16();
        string proc = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "") : r.Text(nameLength);
        r.U16(); // OptionFlags
        var values = new List<(string Name, object? Value)>();
        try
        {
            while (!r.End && r.Peek() is not (0xFF or 0x80 or 0xFE))
            {
                string name = r.Text(r.U8());
                r.U8(); // StatusFlags
                values.Add((name, r.ParameterValue()));
            }
        }
        catch (NotSupportedException e)
        {
            await SendAsync(new TdsWriter().Error(8016, 16, e.Message).Done(0xFE, 0x0002, 0, 0).ToArray());
            return;
        }
        // Only sp_executesql runs, whether it is called by name or by its procedure id. Any other
        // procedure gets error 2812 here, even one that SQL Server would find and run.
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0 || values[0].Value is not string sql)
        {
            await SendAsync(new TdsWriter().Error(2812, 16, $"Could not find stored procedure '{proc}'.").Done(0xFE, 0x0002, 0, 0).ToArray());
            return;
        }
        // @stmt, @params y luego los valores con su nombre.
        await ExecuteAsync(sql, values.Skip(2).ToList(), rpc: true);
    }

    private static string Rewrite(string sql)
    {
        // Only a statement that starts with SELECT TOP n is rewritten. All other T-SQL reaches
        // PostgreSQL unchanged, so statements that SQL Server accepts can fail in this stub.
        var top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return top.Success ? $"SELECT {top.Groups[2].Value} LIMIT {top.Groups[1].Value}" : sql;
    }

    private async Task ExecuteAsync(string sql, List<(string Name, object? Value)> parameters, bool rpc)
    {
        var w = new TdsWriter();
        byte partial = rpc ? (byte)0xFF : (byte)0xFD; // DONEINPROC dentro de un RPC
        bool failed = false;
        try
        {
            await using var cmd = new NpgsqlCommand(Rewrite(sql), pg);
            foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name.TrimStart('@'), value ?? DBNull.Value);
            await using var reader = await cmd.ExecuteReaderAsync();
            do
            {
                if (reader.FieldCount == 0)
                {
                    w.Done(partial, 0x0011, 0, Math.Max(reader.RecordsAffected, 0));
                    continue;
                }
                var columns = Column.Describe(reader);
                w.ColumnMetadata(columns);
                long rows = 0;
                while (await reader.ReadAsync())
                {
                    w.U8(0xD1);
                    for (int i = 0; i < columns.Length; i++) w.Value(columns[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
                    rows++;
                }
                w.Done(partial, 0x0011, 0xC1, rows);
            } while (await reader.NextResultAsync());
        }
        catch (Exception e) when (e is NpgsqlException or InvalidOperationException or InvalidCastException or OverflowException)
        {
            failed = true;
            // Every failure is reported as error 50000, severity 16, with the PostgreSQL message.
            // SQL Server would raise the specific error number for the problem instead.
            w.Error(50000, 16, e.Message);
        }
        if (rpc) w.U8(0x79).I32(failed ? -6 : 0).Done(0xFE, (ushort)(failed ? 0x0002 : 0), 0xE0, 0);
        else w.Done(0xFD, (ushort)(failed ? 0x0002 : 0), 0, 0);
        await SendAsync(w.ToArray());
    }
}

/// <summary>Tipo TDS con que se envía una columna de PostgreSQL.</summary>
internal sealed record Column(string Name, byte Type, int Length, int Scale)
{
    public static Column[] Describe(NpgsqlDataReader reader)
    {
        var schema = reader.GetColumnSchema();
        return Enumerable.Range(0, reader.FieldCount).Select(i =>
        {
            var t = reader.GetFieldType(i);
            string name = reader.GetName(i);
            if (t == typeof(int)) return new Column(name, 0x26, 4, 0);
            if (t == typeof(long)) return new Column(name, 0x26, 8, 0);
            if (t == typeof(short)) return new Column(name, 0x26, 2, 0);
            if (t == typeof(bool)) return new Column(name, 0x68, 1, 0);
            if (t == typeof(double) || t == typeof(float)) return new Column(name, 0x6D, 8, 0);
            // Decimals always go out with precision 38, and their scale comes from the schema: 10
            // when it is unknown, clamped to 0–20. SQL Server reports the column's declared
            // precision and scale.
            if (t == typeof(decimal)) return new Column(name, 0x6A, 17, Math.Clamp(schema[i].NumericScale ?? 10, 0, 20));
            if (t == typeof(DateOnly)) return new Column(name, 0x28, 3, 0);
            if (t == typeof(DateTime)) return new Column(name, 0x6F, 8, 0);
            // Any .NET type not listed above is sent as NVARCHAR(MAX) text. SQL Server would
            // describe the column with its own type and length.
            return new Column(name, 0xE7, 0xFFFF, 0); // NVARCHAR(MAX)
        }).ToArray();
    }
}

/// <summary>Lee los valores de los parámetros de un RPC.</summary>
internal sealed class TdsReader(byte[] data, int position)
{
    public bool End => position >= data.Length;
    public byte Peek() => data[position];
    public byte U8() => data[position++];
    public int U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position)); position += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position)); position += 4; return v; }
    public string Text(int chars) { var s = Encoding.Unicode.GetString(data, position, chars * 2); position += chars * 2; return s; }
    private byte[] Take(int n) { var b = data.AsSpan(position, n).ToArray(); position += n; return b; }

    public object? ParameterValue()
    {
        byte type = U8();
        switch (type)
        {
            case 0xE7 or 0xEF: // NVARCHAR, NCHAR
            {
                int max = U16();
                position += 5; // collation
                if (max == 0xFFFF) return Plp();
                int n = U16();
                return n == 0xFFFF ? null : Encoding.Unicode.GetString(Take(n));
            }
            case 0x63: // NTEXT
            {
                U32();
                position += 5;
                uint n = U32();
                return n == uint.MaxValue ? null : Encoding.Unicode.GetString(Take((int)n));
            }
            case 0x6F: // DATETIMN
            {
                U8();
                int n = U8();
                if (n == 0) return null;
                if (n == 4) return new DateTime(1900, 1, 1).AddDays(U16()).AddMinutes(U16());
                int days = (int)U32();
                uint ticks = U32(); // trescientosavos de segundo
                return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0)));
            }
            default:
                // Only NVARCHAR, NCHAR, NTEXT and DATETIMN parameters are read. Any other type,
                // such as an int, makes the whole RPC fail with error 8016, while SQL Server
                // accepts it.
                throw new NotSupportedException($"Tipo de parámetro 0x{type:X2} no soportado por el stand-in.");
        }
    }

    private string? Plp()
    {
        ulong total = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(position));
        position += 8;
        if (total == ulong.MaxValue) return null;
        var bytes = new MemoryStream();
        for (uint n; (n = U32()) != 0;) bytes.Write(Take((int)n));
        return Encoding.Unicode.GetString(bytes.ToArray());
    }
}

/// <summary>Escribe tokens TDS en little-endian.</summary>
internal sealed class TdsWriter
{
    private readonly MemoryStream buffer = new();
    public byte[] ToArray() => buffer.ToArray();
    public TdsWriter U8(byte v) { buffer.WriteByte(v); return this; }
    public TdsWriter Bytes(ReadOnlySpan<byte> v) { buffer.Write(v); return this; }
    public TdsWriter U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); return Bytes(b); }
    public TdsWriter U16BigEndian(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)v); return Bytes(b); }
    public TdsWriter I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); return Bytes(b); }
    public TdsWriter I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); return Bytes(b); }

    public static byte[] BVarChar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];
    private static byte[] UsVarChar(string s) => [(byte)s.Length, (byte)(s.Length >> 8), .. Encoding.Unicode.GetBytes(s)];

    public TdsWriter EnvChange(byte type, byte[] newValue, byte[] oldValue) =>
        U8(0xE3).U16(1 + newValue.Length + oldValue.Length).U8(type).Bytes(newValue).Bytes(oldValue);

    public TdsWriter Done(byte token, ushort status, ushort command, long rows) =>
        U8(token).U16(status).U16(command).I64(rows);

    public TdsWriter Error(int number, byte severity, string message)
    {
        var text = UsVarChar(message.Length > 4000 ? message[..4000] : message);
        var server = BVarChar("sqlserver-standin");
        return U8(0xAA).U16(4 + 1 + 1 + text.Length + server.Length + 1 + 4)
            .I32(number).U8(1).U8(severity).Bytes(text).Bytes(server).U8(0).I32(1);
    }

    public void ColumnMetadata(Column[] columns)
    {
        U8(0x81).U16(columns.Length);
        foreach (var c in columns)
        {
            I32(0).U16(0x0001).U8(c.Type); // UserType, nullable
            switch (c.Type)
            {
                case 0x6A: U8(17).U8(38).U8((byte)c.Scale); break;
                case 0x28: break;
                case 0xE7: U16(0xFFFF).Bytes(TdsSession.Collation); break;
                default: U8((byte)c.Length); break;
            }
            Bytes(BVarChar(c.Name));
        }
    }

    public void Value(Column c, object? v)
    {
        if (c.Type == 0xE7)
        {
            if (v is null) { I64(-1); return; }
            var bytes = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture) ?? "");
            I64(bytes.Length);
            if (bytes.Length > 0) I32(bytes.Length).Bytes(bytes);
            I32(0);
            return;
        }
        if (v is null) { U8(0); return; }
        switch (c.Type)
        {
            case 0x26 when c.Length == 8: U8(8).I64(Convert.ToInt64(v)); break;
            case 0x26 when c.Length == 2: U8(2).U16(Convert.ToInt16(v)); break;
            case 0x26: U8(4).I32(Convert.ToInt32(v)); break;
            case 0x68: U8(1).U8((bool)v ? (byte)1 : (byte)0); break;
            case 0x6D: U8(8).I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); break;
            case 0x6A:
            {
                var d = Math.Round((decimal)v, c.Scale, MidpointRounding.AwayFromZero);
                var scaled = BigInteger.Parse(Math.Abs(d).ToString("F" + c.Scale, CultureInfo.InvariantCulture).Replace(".", ""), CultureInfo.InvariantCulture);
                var magnitude = new byte[16];
                scaled.TryWriteBytes(magnitude, out _, isUnsigned: true);
                U8(17).U8(d < 0 ? (byte)0 : (byte)1).Bytes(magnitude);
                break;
            }
            case 0x28:
            {
                int days = v is DateOnly date ? date.DayNumber : ((DateTime)v).Date.Subtract(DateTime.MinValue).Days;
                U8(3).U8((byte)days).U8((byte)(days >> 8)).U8((byte)(days >> 16));
                break;
            }
            default: // DATETIME: días desde 1900-01-01 y trescientosavos de segundo
            {
                var dt = (DateTime)v;
                U8(8).I32((dt.Date - new DateTime(1900, 1, 1)).Days).I32((int)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                break;
            }
        }
    }
}
