/*
 * Reads one business day from a point-of-sale SQL Server database and prints four JSON lines to
 * standard output, one per domain: cuentas, turnos, mesas_snapshot and domicilio_abierto. Main
 * parses the arguments and opens a connection by trying each candidate address and authentication
 * mode. It can replace the business date with the date of the latest shift, then reads the
 * schema's column list once into a capability map. Every query builder checks that map, so a
 * missing table or column becomes a NULL or empty expression instead of a failing query. Each
 * domain collects rows into dictionaries or tuples, attaches line items and payments through a
 * second query keyed by folio, and writes JSON by hand through Campo and Num. When the text passes
 * 500,000 UTF-8 bytes, the detail is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

// Colector de solo lectura. Consulta SoftRestaurant y emite los dominios del
// snapshot. Nunca escribe.
internal static class Program
{
    /// <summary>
    /// Native Windows credential read. SetLastError keeps the Win32 error of a failed call for
    /// Marshal.GetLastWin32Error, which CredReadPassword logs. On success the returned pointer
    /// refers to unmanaged memory that only CredFree releases.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr credential);

    // Clave primaria del perfil en ejecución, recibida por argumento.
    private static string ClaveId = "";

    // Base de datos con la que el servicio abrió su conexión.
    private static string DatabaseActual = "";

    /// <summary>
    /// Returns 2 when server, database or a yyyy-MM-dd business date is missing or malformed.
    /// Returns 1 when connecting, or reading cuentas or turnos, throws, and 0 otherwise. Nothing
    /// reaches standard output until all four domains are built, so a failure in cuentas or turnos
    /// leaves no partial output. Failures in mesas or domicilio degrade to an empty array instead.
    /// </summary>
    private static int Main(string[] args)
    {
        // No cifrar el canal hacia SR (red local, certificado autofirmado), y
        // silenciar el aviso de canal inseguro que ensucia stderr.
        AppContext.SetSwitch("Switch.Microsoft.Data.SqlClient.SuppressInsecureTLSWarning", true);
        // UTF-8 without a byte-order mark, so the first domain line does not begin with BOM bytes
        // that a line-by-line JSON reader would have to strip.
        Console.OutputEncoding = new UTF8Encoding(false);

        // Arg returns null for absent flags. ClaveId and DatabaseActual are stored in statics
        // before connecting because ConfigSqlUser and GetSqlPassword read them during
        // OpenConnection.
        string server = Arg(args, "--server");
        string database = Arg(args, "--database");
        string fecha = Arg(args, "--business-date");
        ClaveId = Arg(args, "--clave-id") ?? "";
        DatabaseActual = database ?? "";

        DateTime businessDate;
        // The date must match the exact pattern, so a value with a one-digit month or day fails. A
        // null date from a missing flag also fails.
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(database) ||
            !DateTime.TryParseExact(fecha, "yyyy-MM-dd", null, DateTimeStyles.None, out businessDate))
        {
            Console.Error.WriteLine("argumentos invalidos");
            return 2;
        }

        try
        {
            using var cn = OpenConnection(server, database);
            // --fecha-operativa is a bare flag found anywhere in args, not read through Arg, so it
            // takes no value. When the latest shift's opening date is read, it replaces the
            // --business-date value for every domain.
            if (Array.IndexOf(args, "--fecha-operativa") >= 0)
            {
                // Fecha del turno mas reciente (Ventas por Turno por defecto).
                try
                {
                    // CAST to date drops the time. With no shifts, ExecuteScalar yields null, the
                    // pattern test below fails and the given date stays.
                    using var cmd = new SqlCommand(
                        "SELECT TOP 1 CAST(apertura AS date) FROM turnos ORDER BY apertura DESC", cn);
                    cmd.CommandTimeout = 15;
                    if (cmd.ExecuteScalar() is DateTime ultimo) businessDate = ultimo;
                }
                catch (Exception e) { Console.Error.WriteLine("collector: fecha operativa no leida: " + e.Message.Split('\n')[0]); }
            }
            // Starts as an empty case-insensitive map so a failed schema read still leaves a
            // usable value. With no entries, every Tiene and HayTabla check is false. Cuentas then
            // lose area and zone, mesas emits only open tickets, and domicilio returns an empty
            // array.
            var cap = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            try { cap = Capacidades(cn); }
            catch (Exception e) { Console.Error.WriteLine("collector: capacidades no leidas: " + e.Message.Split('\n')[0]); }
            // cuentas and turnos are not wrapped, so an exception in either reaches the outer
            // catch and exits with 1.
            var cuentas = LeerCuentas(cn, businessDate, cap);
            var turnos = LeerTurnos(cn, businessDate);
            string mesas;
            // Only the first line of each message is logged, keeping every diagnostic on one
            // stderr line.
            try { mesas = LeerMesas(cn, cap); }
            catch (Exception e) { Console.Error.WriteLine("collector: mesas_snapshot fallo: " + e.Message.Split('\n')[0]); mesas = "[]"; }
            string domicilio;
            try { domicilio = LeerDomicilio(cn, cap, businessDate); }
            catch (Exception e) { Console.Error.WriteLine("collector: domicilio_abierto fallo: " + e.Message.Split('\n')[0]); domicilio = "[]"; }
            // Each domain is one JSON object on its own line. The registros values are already
            // JSON array text and are concatenated, not re-encoded.
            Console.Out.WriteLine("{\"dominio\":\"cuentas\",\"registros\":" + cuentas + "}");
            Console.Out.WriteLine("{\"dominio\":\"turnos\",\"registros\":" + turnos + "}");
            Console.Out.WriteLine("{\"dominio\":\"mesas_snapshot\",\"registros\":" + mesas + "}");
            Console.Out.WriteLine("{\"dominio\":\"domicilio_abierto\",\"registros\":" + domicilio + "}");
            return 0;
        }
        catch (Exception ex)
        {
            // Logs the type, the message and the first line of any inner exception. When
            // OpenConnection fails, the inner exception is the last connection failure.
            Console.Error.WriteLine("collector: " + ex.GetType().Name + ": " + ex.Message + (ex.InnerException != null ? " | inner: " + ex.InnerException.Message.Split('\n')[0] : ""));
            return 1;
        }
    }

    /// <summary>
    /// Linear scan of name/value pairs: the first exact, case-sensitive match wins and the next
    /// element is its value. The bound i + 1 &lt; args.Length guarantees args[i + 1] exists, so a
    /// flag in last position, like an absent flag, yields null.
    /// </summary>
    private static string? Arg(string[] args, string name)
    {
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == name) return args[i + 1];
        return null;
    }

    /// <summary>
    /// Builds an ordered list of data sources and tries each one with Windows authentication, then
    /// SQL authentication, returning the first connection that opens. For a server given as "\DAG"
    /// the list becomes "localhost\DAG" and, if the registry yields port 50123, also
    /// "localhost,50123". With a stored password that is up to four attempts of five seconds each.
    /// Each failure is logged and its connection disposed, and the last exception becomes the inner
    /// exception of the final error.
    /// </summary>
    private static SqlConnection OpenConnection(string server, string database)
    {
        // Orden de intentos. El microdag de SR escucha en un puerto DINAMICO que
        // cambia a cada arranque; por eso fallaba el 127.0.0.1 fijo. Se localiza
        // leyendola del registro de SQL Server. La instancia "DAG" responde como
        // "DAG" desde adentro y como "localhost\DAG" desde afuera: mismo destino.
        var destinos = new List<string>();
        // A server that starts with a backslash is treated as an instance name on this machine.
        string host = server.Trim().StartsWith("\\") ? "localhost" + server.Trim() : server.Trim();
        destinos.Add(host);
        int barra = host.IndexOf('\\');
        if (barra >= 0)
        {
            // Only a named instance, one containing a backslash, gets a second, port-based target.
            // The host before the backslash is kept, and the host,port form makes SqlClient
            // connect to that TCP port directly.
            var puerto = DynamicPort(host.Substring(barra + 1));
            if (!string.IsNullOrEmpty(puerto)) destinos.Add(host.Substring(0, barra) + "," + puerto);
        }
        string user = ConfigSqlUser();
        var pass = GetSqlPassword(out var passFuente);
        // Logs the password's source and length, never its value.
        Console.Error.WriteLine($"collector: destinos=[{string.Join(", ", destinos)}] usuario_sql={user} pass_fuente={passFuente} pass_len={pass?.Length ?? 0}");
        Exception? last = null;
        foreach (var dest in destinos)
        {
            // SQL authentication is added only when a password was found. The user from
            // ConfigSqlUser is used only in that mode.
            var modos = new List<bool> { true };
            if (!string.IsNullOrEmpty(pass)) modos.Add(false);
            foreach (var winAuth in modos)
            {
                // Optional encryption, certificate trust and a five-second connect timeout keep
                // each failed attempt short. ApplicationName labels these sessions on the server.
                var b = new SqlConnectionStringBuilder
                {
                    DataSource = dest,
                    InitialCatalog = database,
                    IntegratedSecurity = winAuth,
                    Encrypt = SqlConnectionEncryptOption.Optional,
                    TrustServerCertificate = true,
                    ConnectTimeout = 5,
                    ApplicationName = "GarsaLix"
                };
                // pass is non-empty here because the false mode is only added when it is.
                if (!winAuth) { b.UserID = user; b.Password = pass!; }
                var cn = new SqlConnection(b.ConnectionString);
                try { cn.Open(); Console.Error.WriteLine($"collector: conectado a {dest} auth={(winAuth ? "windows" : "sql")}"); return cn; }
                catch (Exception e)
                {
                    last = e;
                    Console.Error.WriteLine($"collector: fallo {dest} auth={(winAuth ? "windows" : "sql")}: {e.Message.Split('\n')[0]}");
                    cn.Dispose();
                }
            }
        }
        throw new InvalidOperationException("sin conexion a SoftRestaurant", last);
    }

    /// <summary>Puerto dinamico de una instancia, leido del registro local.</summary>
    private static string? DynamicPort(string instance)
    {
        // Checks the 64-bit registry view, then the 32-bit one. In each view the instance name
        // maps to an instance id under Instance Names\SQL, whose IPAll key holds the ports. A
        // dynamic port is preferred over a static one. An exception in one view moves on to the
        // next, and null means neither view gave a port.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, view);
                using var names = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                var idInst = names?.GetValue(instance) as string;
                // A missing key or value gives null through ?. and as string, which moves on to
                // the next view instead of throwing.
                if (string.IsNullOrEmpty(idInst)) continue;
                using var ip = hklm.OpenSubKey(
                    @"SOFTWARE\Microsoft\Microsoft SQL Server\" + idInst + @"\MSSQLServer\SuperSocketNetLib\Tcp\IPAll");
                var dyn = ip?.GetValue("TcpDynamicPorts") as string;
                if (!string.IsNullOrWhiteSpace(dyn)) return dyn;
                var port = ip?.GetValue("TcpPort") as string;
                // A static port list such as "1433,1434" yields its first entry, "1433".
                if (!string.IsNullOrWhiteSpace(port)) return port.Split(',')[0];
            }
            catch { /* vista no disponible: probar la siguiente */ }
        }
        return null;
    }

    // El usuario SQL sale del perfil/clave activo en el config LOCAL
    // (circuito cerrado, no toca SR) y, si no, "sa".
    private static string UserOf(JsonElement perfil)
    {
        // Only a non-empty string at conexion_sr.usuario_sql counts. A missing object, a missing
        // property or an empty value all fall to the default. GetString throws on a non-string
        // value, and inside ConfigSqlUser that exception also ends in "sa".
        if (perfil.TryGetProperty("conexion_sr", out var cs) &&
            cs.TryGetProperty("usuario_sql", out var u))
        {
            var s = u.GetString();
            if (s != null && s.Length > 0) return s;
        }
        return "sa";
    }

    /// <summary>
    /// Resolves the SQL login from the local config.json in this order: the profile whose clave_id
    /// equals ClaveId, then the first profile whose conexion_sr.base_datos equals DatabaseActual,
    /// then the root conexion_sr.usuario_sql, then a raw text search, then "sa". Once a profile
    /// matches, UserOf decides and no later fallback is tried. A matched profile without a user
    /// therefore yields "sa" even when the root has one. A missing file, invalid JSON or any other
    /// exception also yields "sa".
    /// </summary>
    private static string ConfigSqlUser()
    {
        try
        {
            // CommonApplicationData is machine-wide, so every Windows account that runs the
            // collector reads the same file.
            var cfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Weltelor", "LTE", "config.json");
            var json = File.ReadAllText(cfgPath);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // El collector sirve a la sucursal de SU perfil: debe usar el
            // usuario de ESE conexion_sr (clave_id + base_datos), no el de
            // otra sucursal de la misma instancia ni el legacy raiz.
            if (root.TryGetProperty("perfiles", out var perfiles) && perfiles.ValueKind == JsonValueKind.Array)
            {
                JsonElement? marcaPerfil = null;
                foreach (var p in perfiles.EnumerateArray())
                {
                    // An exact clave_id match returns at once, even if a database match was seen
                    // earlier in the array. With an empty ClaveId this test is skipped and only
                    // database matching applies.
                    if (ClaveId.Length > 0 && p.TryGetProperty("clave_id", out var ci) &&
                        ci.GetString() == ClaveId) return UserOf(p);
                    // Only the first database match is remembered; later profiles with the same
                    // database are ignored.
                    if (marcaPerfil == null && p.TryGetProperty("conexion_sr", out var pcs) &&
                        pcs.TryGetProperty("base_datos", out var pdb) && pdb.GetString() == DatabaseActual)
                        marcaPerfil = p;
                }
                if (marcaPerfil is { } v) return UserOf(v);
            }
            if (root.TryGetProperty("conexion_sr", out var csr) && csr.TryGetProperty("usuario_sql", out var u))
            {
                var s = u.GetString();
                if (s != null && s.Length > 0) return s;
            }
            // Last resort: the regex takes the first non-empty quoted value after any
            // "usuario_sql" key in the raw text, whatever object it belongs to.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"usuario_sql\"\\s*:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : "sa";
        }
        catch { return "sa"; }
    }

    /// <summary>
    /// fuente is assigned on every path because OpenConnection logs it. An empty or blank result
    /// from one source falls through to the next. When none yields a value, null is returned, which
    /// leaves only Windows authentication in OpenConnection.
    /// </summary>
    private static string? GetSqlPassword(out string fuente)
    {
        // La contraseña SQL va en la boveda del Credential Manager y nunca en el
        // disco ni en la BD. Orden: credencial de ESTA clave (sucursal), luego la
        // generica de la instancia, y al final variable de entorno (solo
        // contingencia).
        if (ClaveId.Length > 0)
        {
            // The per-profile target is the generic target with "/" and ClaveId appended, so each
            // profile can hold its own password.
            var clave = CredReadPassword("WeltelorMonitorLte/SoftRestaurant/" + ClaveId);
            if (!string.IsNullOrEmpty(clave)) { fuente = "boveda-perfil"; return clave; }
        }

        var boveda = CredReadPassword("WeltelorMonitorLte/SoftRestaurant");
        if (!string.IsNullOrEmpty(boveda)) { fuente = "boveda"; return boveda; }

        var env = Environment.GetEnvironmentVariable("WELTELOR_LTE_SQL_PASSWORD");
        if (!string.IsNullOrEmpty(env)) { fuente = "entorno"; return env; }

        fuente = "ninguna";
        return null;
    }

    private const uint CRED_TYPE_GENERIC = 1;

    /// <summary>Lee una credencial generica de Credential Manager y libera
    /// siempre la memoria no gestionada.</summary>
    private static string? CredReadPassword(string target)
    {
        try
        {
            // When CredRead returns false, the method logs the Win32 error and returns null
            // without calling CredFree.
            if (!CredRead(target, CRED_TYPE_GENERIC, 0, out var ptr))
            {
                // Diagnostico no secreto: queda en stderr del servicio. Separa
                // "no existe la credencial" (1168) de "sin permiso" (5) o fallo
                // del API (87).
                Console.Error.WriteLine($"collector: CredRead({target}) fallo win32={Marshal.GetLastWin32Error()}");
                return null;
            }
            try
            {
                var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
                // CredentialBlobSize is in bytes and the blob is read as UTF-16, so the size is
                // halved: a 16-byte blob gives 8 characters. Trailing NUL characters are trimmed.
                var secreto = cred.CredentialBlob == IntPtr.Zero
                    ? null
                    : Marshal.PtrToStringUni(cred.CredentialBlob, (int)cred.CredentialBlobSize / 2)?.TrimEnd('\0');
                // A blank secret is reported as null so GetSqlPassword falls through to its next
                // source. Any exception in this method also returns null.
                return string.IsNullOrWhiteSpace(secreto) ? null : secreto;
            }
            finally { CredFree(ptr); }
        }
        catch { return null; }
    }

    /// <summary>
    /// Managed mirror of the native credential record. PtrToStructure copies fields by position, so
    /// field order and sizes must stay as they are. LastWritten takes the 64-bit file-time slot as
    /// a long. Only CredentialBlobSize and CredentialBlob are read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    // ---------------- serializacion ----------------

    private static long Centavos(object? value)
    {
        // Null and DBNull count as zero. Any other value is scaled to cents and rounded half away
        // from zero: 12.345 becomes 1234.5, then 1235, and -0.005 becomes -1. Convert.ToDecimal
        // throws for non-numeric values.
        if (value == null || value is DBNull) return 0;
        return (long)Math.Round(Convert.ToDecimal(value) * 100m, MidpointRounding.AwayFromZero);
    }

    private static string? FechaHora(object? value)
    {
        if (value == null || value is DBNull) return null;
        var dt = Convert.ToDateTime(value);
        // Coherencia del reloj: una fecha anterior a 2000 es basura (el microdag
        // de SR guarda "1899-12-30" en cheqdet.fecha y cheques.servicio). No la
        // exportamos para no falsear los calculos de tiempo del monitor.
        if (dt.Year < 2000) return null;
        // Whole seconds, no fraction and no offset, in the clock the database stored.
        return dt.ToString("yyyy-MM-ddTHH:mm:ss");
    }

    private static string? Texto(object? value)
    {
        if (value == null || value is DBNull) return null;
        // A blank column becomes "" rather than null, so Campo writes an empty string for it
        // instead of null.
        return Convert.ToString(value)?.Trim();
    }

    /// <summary>Cuentas pagadas o canceladas del dia de negocio: las de cheques
    /// mas las de tempcheques que aun no pasaron a cheques.</summary>
    private static string LeerCuentas(SqlConnection cn, DateTime fecha, Dictionary<string, HashSet<string>> cap)
    {
        // Builds the SELECT for one source table under alias a, and tags each row with src "C" or
        // "T" so detail can later come from the matching tables. When idarearestaurant is absent,
        // the area is an empty string. ZonaSql supplies the zone joins or a NULL zone. The waiter
        // falls back to the raw idmesero when no meseros row matches.
        string Rama(string tabla, string a, string src)
        {
            string area = Tiene(cap, tabla, "idarearestaurant")
                ? "LTRIM(RTRIM(ISNULL(CAST(" + a + ".idarearestaurant AS varchar(40)), '')))"
                : "''";
            var (join, zona) = ZonaSql(cap, tabla, a);
            return $@"SELECT '{src}' AS src, {a}.folio, {a}.seriefolio, {a}.fecha, {a}.cierre, {a}.mesa, ISNULL(m.nombre, {a}.idmesero) AS mesero,
         {a}.idturno, {a}.idempresa, {a}.pagado, {a}.cancelado, {a}.subtotal, {a}.total, {a}.descuentoimporte,
         {area} AS area, {zona} AS zona
  FROM {tabla} {a} LEFT JOIN meseros m ON m.idmesero = {a}.idmesero{join}";
        }

        var cuentas = new List<Dictionary<string, object>>();
        var foliosC = new List<long>();
        var foliosT = new List<long>();
        // Both branches take paid or cancelled tickets whose fecha is on the business date. The
        // tempcheques branch drops any ticket already in cheques with the same folio, idempresa
        // and seriefolio, so each ticket appears once. Rows are ordered by folio, which decides
        // what the 950 cap keeps.
        using (var cmd = new SqlCommand($@"
SELECT src, folio, seriefolio, fecha, cierre, mesa, mesero, idturno, idempresa, pagado, cancelado, subtotal, total, descuentoimporte, area, zona
FROM (
  {Rama("cheques", "c", "C")}
  WHERE CAST(c.fecha AS date) = @fecha AND (c.pagado = 1 OR c.cancelado = 1)
  UNION ALL
  {Rama("tempcheques", "t", "T")}
  WHERE CAST(t.fecha AS date) = @fecha AND (t.pagado = 1 OR t.cancelado = 1)
    AND NOT EXISTS (SELECT 1 FROM cheques c2 WHERE c2.folio = t.folio AND c2.idempresa = t.idempresa AND c2.seriefolio = t.seriefolio)
) x ORDER BY folio", cn))
        {
            cmd.CommandTimeout = 15;
            // Only the date part is sent; the CAST(... AS date) comparisons ignore the time of
            // day.
            cmd.Parameters.AddWithValue("@fecha", fecha.Date);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var src = Texto(reader["src"]);
                long folio = Convert.ToInt64(reader["folio"]);
                var empresa = Texto(reader["idempresa"]) ?? "";
                var serie = Texto(reader["seriefolio"]) ?? "";
                // A ticket flagged both paid and cancelled is reported as cancelled.
                bool cancelada = Convert.ToInt32(reader["cancelado"]) == 1;
                var turno = Texto(reader["idturno"]);
                var area = Texto(reader["area"]) ?? "";
                // Area ids "2" or "02" mark delivery. Any other value, including the empty string
                // used when the column is missing, counts as dining room.
                bool domicilio = area == "2" || area == "02";
                // clave_logica joins company, series and folio, for example "sr:1:A:1234".
                // turno_clave uses the same "turno:empresa:idturno" form as LeerTurnos'
                // clave_logica, so the two domains link. cortesias_centavos starts at 0 and
                // AdjuntarDetalle may replace it. pagado_at falls back to fecha when cierre is
                // null or before 2000.
                var cuenta = new Dictionary<string, object>
                {
                    ["clave_logica"] = $"sr:{empresa}:{serie}:{folio}",
                    ["fecha_negocio"] = Convert.ToDateTime(reader["fecha"]).ToString("yyyy-MM-dd"),
                    ["folio"] = folio.ToString(),
                    ["mesa"] = Texto(reader["mesa"]),
                    ["mesero"] = Texto(reader["mesero"]),
                    ["estado"] = cancelada ? "cancelada" : "pagada",
                    ["subtotal_centavos"] = Centavos(reader["subtotal"]),
                    ["descuentos_centavos"] = Centavos(reader["descuentoimporte"]),
                    ["cortesias_centavos"] = 0L,
                    ["total_centavos"] = Centavos(reader["total"]),
                    ["pagado_at"] = FechaHora(reader["cierre"]) ?? FechaHora(reader["fecha"]),
                    ["turno_clave"] = string.IsNullOrWhiteSpace(turno) ? null : "turno:" + empresa + ":" + turno,
                    ["canal"] = domicilio ? "domicilio" : "salon",
                    // Marcadores para adjuntar detalle despues (no se serializan).
                    ["_src"] = src,
                    ["_folio"] = folio
                };
                // The zona key exists only on delivery accounts. The serializer omits the field
                // for dining-room accounts instead of writing null.
                if (domicilio) cuenta["zona"] = Texto(reader["zona"]);
                cuentas.Add(cuenta);
                (src == "C" ? foliosC : foliosT).Add(folio);
            }
        }
        // Keeps the first 950 rows in folio order. foliosC and foliosT still list every folio
        // read, so the detail queries also cover dropped accounts. AdjuntarDetalle attaches rows
        // only to accounts that were kept.
        if (cuentas.Count > 950)
        {
            Console.Error.WriteLine("collector: dia con mas de 950 cuentas; se recorta");
            cuentas = cuentas.Take(950).ToList();
        }
        // Each source is paired with its own detail and payment tables: cheques with cheqdet and
        // chequespagos, temporary tickets with the temp tables.
        AdjuntarDetalle(cn, cuentas, foliosC, "cheqdet", "chequespagos");
        AdjuntarDetalle(cn, cuentas, foliosT, "tempcheqdet", "tempchequespagos");
        var json = SerializarCuentas(cuentas, true);
        // When the full JSON passes 500,000 UTF-8 bytes, the same accounts are written again
        // without partidas and pagos, keeping the domain instead of dropping it.
        if (Encoding.UTF8.GetByteCount(json) > 500_000) json = SerializarCuentas(cuentas, false);
        return json;
    }

    /// <summary>Partidas, cortesias y pagos de las cuentas leidas.</summary>
    private static void AdjuntarDetalle(SqlConnection cn, List<Dictionary<string, object>> cuentas, List<long> folios, string tablaDet, string tablaPagos)
    {
        // With no folios there is no IN list to build. Returning early also avoids an empty IN (),
        // which SQL Server rejects as a syntax error.
        if (folios.Count == 0) return;
        var src = tablaDet == "cheqdet" ? "C" : "T";
        // The source tag is inferred from the detail table name, so any table other than "cheqdet"
        // is treated as T. porFolio maps each folio to its account dictionary for that source.
        // Keys set through it change the same dictionaries held in cuentas.
        var porFolio = cuentas.Where(c => (string)c["_src"] == src && folios.Contains((long)c["_folio"])).ToDictionary(c => (long)c["_folio"], c => c);
        // Folios are longs joined with commas, such as "101,102,105", and placed directly in the
        // IN clause of both queries.
        var lista = string.Join(",", folios);
        var acum = new Dictionary<long, Dictionary<string, (decimal, long)>>();
        var cortesias = new Dictionary<long, long>();
        using (var cmd = new SqlCommand(
            $"SELECT d.foliodet, ISNULL(p.descripcion, d.idproducto) AS producto, g.descripcion AS grupo, d.cantidad, d.precio, d.idcortesia " +
            $"FROM {tablaDet} d LEFT JOIN productos p ON p.idproducto = d.idproducto LEFT JOIN grupos g ON g.idgrupo = p.idgrupo " +
            $"WHERE d.foliodet IN ({lista})", cn))
        {
            cmd.CommandTimeout = 15;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                long fol = Convert.ToInt64(r["foliodet"]);
                string prod = Texto(r["producto"]) ?? "";
                string? grupo = Texto(r["grupo"]);
                // Rows are grouped per folio by product and group, joined with U+0001. A null
                // group leaves a trailing separator, so the later split gives an empty second part
                // that becomes null. Two rows of one product, 2 at 15.50 and 1 at 15.50, merge
                // into quantity 3 and 3100 + 1550 = 4650 cents.
                string clave = prod + "\u0001" + grupo;
                decimal cant = Convert.ToDecimal(r["cantidad"]);
                // Each row's amount is rounded to cents before summing, so a group total can
                // differ by a cent from rounding the summed decimal.
                long importe = Centavos(cant * Convert.ToDecimal(r["precio"]));
                if (!acum.TryGetValue(fol, out var d)) acum[fol] = d = new Dictionary<string, (decimal, long)>();
                d.TryGetValue(clave, out var prev);
                d[clave] = (prev.Item1 + cant, prev.Item2 + importe);
                var cortesia = Texto(r["idcortesia"]);
                // A row is a courtesy when idcortesia is neither blank nor "0". Its amount stays
                // in the item's importe and is also added to the folio's courtesy total, which
                // overwrites the account's initial 0.
                if (!string.IsNullOrWhiteSpace(cortesia) && cortesia != "0")
                    cortesias[fol] = (cortesias.TryGetValue(fol, out var previa) ? previa : 0) + importe;
            }
        }
        foreach (var kv in acum)
        {
            // Detail for folios without a kept account, such as those dropped by the 950 cap, is
            // discarded.
            if (!porFolio.TryGetValue(kv.Key, out var cuenta)) continue;
            var partidas = new List<Dictionary<string, object>>();
            foreach (var e in kv.Value)
            {
                var x = e.Key.Split('\u0001');
                partidas.Add(new Dictionary<string, object>
                {
                    ["producto"] = x[0],
                    ["grupo"] = x.Length > 1 && x[1].Length > 0 ? x[1] : null,
                    ["cantidad"] = e.Value.Item1,
                    ["importe_centavos"] = e.Value.Item2
                });
            }
            cuenta["partidas"] = partidas;
        }
        foreach (var kv in cortesias)
            if (porFolio.TryGetValue(kv.Key, out var cuenta)) cuenta["cortesias_centavos"] = kv.Value;

        var pagos = new Dictionary<long, Dictionary<string, long>>();
        using (var cmd = new SqlCommand(
            $"SELECT cp.folio, ISNULL(f.descripcion, cp.idformadepago) AS forma, cp.importe " +
            $"FROM {tablaPagos} cp LEFT JOIN formasdepago f ON f.idformadepago = cp.idformadepago " +
            $"WHERE cp.folio IN ({lista})", cn))
        {
            cmd.CommandTimeout = 15;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                long fol = Convert.ToInt64(r["folio"]);
                string forma = Texto(r["forma"]) ?? "";
                if (!pagos.TryGetValue(fol, out var porForma)) pagos[fol] = porForma = new Dictionary<string, long>();
                // Payments are summed per folio and per payment-form name, falling back to the raw
                // idformadepago. Rows with the same form name merge into one entry.
                porForma[forma] = (porForma.TryGetValue(forma, out var previo) ? previo : 0) + Centavos(r["importe"]);
            }
        }
        foreach (var kv in pagos)
        {
            if (!porFolio.TryGetValue(kv.Key, out var cuenta)) continue;
            // Every payment entry gets tipo "pago"; the list replaces any earlier pagos on the
            // account.
            cuenta["pagos"] = kv.Value.Select(f => new Dictionary<string, object>
            {
                ["forma"] = f.Key,
                ["tipo"] = "pago",
                ["importe_centavos"] = f.Value
            }).ToList();
        }
    }

    /// <summary>
    /// Writes accounts in a fixed field order through Campo and Num. A key added to the account
    /// dictionaries is ignored unless it is written here, and the _src and _folio markers are never
    /// emitted. With detalle false, partidas and pagos are left out even when present. The casts
    /// expect the types LeerCuentas and AdjuntarDetalle store: long for cents and decimal for
    /// quantities.
    /// </summary>
    private static string SerializarCuentas(List<Dictionary<string, object>> cuentas, bool detalle)
    {
        var sb = new StringBuilder("[");
        bool first = true;
        foreach (var c in cuentas)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append('{');
            Campo(sb, "clave_logica", c["clave_logica"]); sb.Append(',');
            Campo(sb, "fecha_negocio", c["fecha_negocio"]); sb.Append(',');
            Campo(sb, "folio", c["folio"]); sb.Append(',');
            Campo(sb, "mesa", c["mesa"]); sb.Append(',');
            Campo(sb, "mesero", c["mesero"]); sb.Append(',');
            Campo(sb, "estado", c["estado"]); sb.Append(',');
            Num(sb, "subtotal_centavos", (long)c["subtotal_centavos"]); sb.Append(',');
            Num(sb, "descuentos_centavos", (long)c["descuentos_centavos"]); sb.Append(',');
            Num(sb, "cortesias_centavos", (long)c["cortesias_centavos"]); sb.Append(',');
            Num(sb, "total_centavos", (long)c["total_centavos"]); sb.Append(',');
            Campo(sb, "pagado_at", c["pagado_at"]); sb.Append(',');
            Campo(sb, "turno_clave", c["turno_clave"]); sb.Append(',');
            Campo(sb, "canal", c["canal"]);
            if (c.TryGetValue("zona", out var zona))
            {
                sb.Append(',');
                Campo(sb, "zona", zona);
            }
            if (detalle && c.TryGetValue("partidas", out var partObj))
            {
                sb.Append(",\"partidas\":[");
                bool pf = true;
                foreach (var part in (List<Dictionary<string, object>>)partObj)
                {
                    if (!pf) sb.Append(',');
                    pf = false;
                    sb.Append('{');
                    Campo(sb, "producto", part["producto"]); sb.Append(',');
                    Campo(sb, "grupo", part["grupo"]); sb.Append(',');
                    // Quantity is a bare number with up to two decimals in invariant culture:
                    // 2.500 becomes 2.5 and 3 stays 3.
                    sb.Append("\"cantidad\":").Append(((decimal)part["cantidad"]).ToString("0.##", CultureInfo.InvariantCulture)); sb.Append(',');
                    Num(sb, "importe_centavos", (long)part["importe_centavos"]);
                    sb.Append('}');
                }
                sb.Append(']');
            }
            if (detalle && c.TryGetValue("pagos", out var pagosObj))
            {
                sb.Append(",\"pagos\":[");
                bool pf = true;
                foreach (var pago in (List<Dictionary<string, object>>)pagosObj)
                {
                    if (!pf) sb.Append(',');
                    pf = false;
                    sb.Append('{');
                    Campo(sb, "forma", pago["forma"]); sb.Append(',');
                    Campo(sb, "tipo", pago["tipo"]); sb.Append(',');
                    Num(sb, "importe_centavos", (long)pago["importe_centavos"]);
                    sb.Append('}');
                }
                sb.Append(']');
            }
            sb.Append('}');
        }
        return sb.Append(']').ToString();
    }

    /// <summary>Turnos abiertos o cerrados en el dia, con su rango de folios.</summary>
    private static string LeerTurnos(SqlConnection cn, DateTime fecha)
    {
        var sb = new StringBuilder("[");
        // Takes shifts opened or closed on the business date, so a shift that spans midnight
        // appears on either day's run. fecha_negocio is always the opening date. folio_ini and
        // folio_fin are the lowest and highest cheques folios for the shift and come out null when
        // it has none; temporary tickets are not counted.
        using var cmd = new SqlCommand(@"
SELECT t.idturno, t.idempresa, t.apertura, t.cierre, t.cajero, t.idestacion,
  (SELECT MIN(c.folio) FROM cheques c WHERE c.idturno = t.idturno) AS folio_ini,
  (SELECT MAX(c.folio) FROM cheques c WHERE c.idturno = t.idturno) AS folio_fin
FROM turnos t
WHERE CAST(t.apertura AS date) = @fecha OR CAST(t.cierre AS date) = @fecha
ORDER BY t.apertura", cn);
        cmd.CommandTimeout = 15;
        cmd.Parameters.AddWithValue("@fecha", fecha.Date);
        using var reader = cmd.ExecuteReader();
        bool first = true;
        while (reader.Read())
        {
            if (!first) sb.Append(',');
            first = false;
            var empresa = Texto(reader["idempresa"]) ?? "";
            var turno = Texto(reader["idturno"]) ?? "";
            sb.Append('{');
            Campo(sb, "clave_logica", "turno:" + empresa + ":" + turno); sb.Append(',');
            // apertura is only checked for DBNull here, while abierto_at goes through FechaHora,
            // which also blanks dates before 2000.
            Campo(sb, "fecha_negocio", reader["apertura"] is DBNull ? null : Convert.ToDateTime(reader["apertura"]).ToString("yyyy-MM-dd")); sb.Append(',');
            Campo(sb, "estacion", Texto(reader["idestacion"])); sb.Append(',');
            Campo(sb, "cajero", Texto(reader["cajero"])); sb.Append(',');
            Campo(sb, "folio_inicial", Texto(reader["folio_ini"])); sb.Append(',');
            Campo(sb, "folio_final", Texto(reader["folio_fin"])); sb.Append(',');
            Campo(sb, "abierto_at", FechaHora(reader["apertura"])); sb.Append(',');
            Campo(sb, "cerrado_at", FechaHora(reader["cierre"]));
            sb.Append('}');
        }
        return sb.Append(']').ToString();
    }

    /// <summary>Capacidades del esquema de SR, para no consultar columnas que no
    /// existen (distintas versiones) y no perder el dominio entero por una.</summary>
    private static Dictionary<string, HashSet<string>> Capacidades(SqlConnection cn)
    {
        // Only the eleven listed tables are inspected. Tables queried elsewhere without checks,
        // such as productos, grupos and turnos, never enter the map. A table absent from the
        // schema gets no key, which HayTabla reports as missing. Names compare case-insensitively.
        var cap = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        const string sql = @"SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME IN ('mesas','areasrestaurant','areas','tempcheques','cheques','tempcheqdet','cheqdet','direccionesdomicilio','colonias','zonasdomicilio','meseros')";
        using var cmd = new SqlCommand(sql, cn);
        cmd.CommandTimeout = 15;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var tabla = reader.GetString(0);
            var columna = reader.GetString(1);
            if (!cap.TryGetValue(tabla, out var set))
                cap[tabla] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add(columna);
        }
        return cap;
    }

    /// <summary>
    /// True only when the table was seen and has the column. An unknown table gives false, not an
    /// error.
    /// </summary>
    private static bool Tiene(Dictionary<string, HashSet<string>> cap, string tabla, string columna) =>
        cap.TryGetValue(tabla, out var s) && s.Contains(columna);

    private static bool HayTabla(Dictionary<string, HashSet<string>> cap, string tabla) =>
        cap.ContainsKey(tabla);

    /// <summary>Zona de reparto de un cheque a domicilio, resuelta contra los
    /// clientes importados del dia: direccionesdomicilio -> colonias -> zonas.
    /// SR guarda en 'district' la zona fisica mas exacta ("Chapultepec'); si no
    /// viene o no hay zona propia, se usa la zona del catalogo de colonias
    /// ("Oriente") y, en su defecto, la colonia misma. Devuelve join + expresion
    /// SQL; ambas se omiten si el esquema no las tiene.</summary>
    private static (string join, string expr) ZonaSql(Dictionary<string, HashSet<string>> cap, string tabla, string a)
    {
        // Needs direccionesdomicilio, colonias and the ticket's iddireccion. Otherwise no join is
        // added and the zone is the literal NULL, which still gives the SELECT a zona column.
        if (!HayTabla(cap, "direccionesdomicilio") || !HayTabla(cap, "colonias") || !Tiene(cap, tabla, "iddireccion"))
            return ("", "NULL");
        // Seis cheques con idclientedomicilio vacio perdian su zona: el
        // idcliente impreso en el ticket casa igual.
        if (!Tiene(cap, tabla, "idclientedomicilio") && !Tiene(cap, tabla, "idcliente"))
            return ("", "NULL");
        // The address owner is idclientedomicilio when non-blank, else idcliente. Blanks become
        // NULL through NULLIF and match no address.
        var contacto = Tiene(cap, tabla, "idclientedomicilio")
            ? $"COALESCE(NULLIF(LTRIM(RTRIM({a}.idclientedomicilio)), ''), NULLIF(LTRIM(RTRIM({a}.idcliente)), ''))"
            : $"NULLIF(LTRIM(RTRIM({a}.idcliente)), '')";
        // LEFT JOINs keep every ticket even when no address matches. The text starts with a space
        // because callers append it right after their FROM clause.
        string join =
            $" LEFT JOIN direccionesdomicilio dd ON dd.idcliente = {contacto} AND dd.iddireccion = NULLIF(LTRIM(RTRIM({a}.iddireccion)), '')" +
            " LEFT JOIN colonias col ON col.idcolonia = dd.idcolonia";
        string distrito = Tiene(cap, "direccionesdomicilio", "district") ? "NULLIF(LTRIM(RTRIM(dd.district)), '')" : "NULL";
        string zona = "NULL";
        // The zone catalog is joined only when zonasdomicilio exists and colonias has idzona;
        // otherwise that step of the COALESCE is NULL.
        if (HayTabla(cap, "zonasdomicilio") && Tiene(cap, "colonias", "idzona"))
        {
            join += " LEFT JOIN zonasdomicilio zd ON zd.idzona = col.idzona";
            zona = "NULLIF(LTRIM(RTRIM(zd.descripcion)), '')";
        }
        // Order of preference: trimmed district, then zone description, then neighborhood
        // description, with each blank treated as missing.
        return (join, $"COALESCE({distrito}, {zona}, NULLIF(LTRIM(RTRIM(col.descripcion)), ''))");
    }

    /// <summary>Nombre de cada area del salon; no se hardcodean.
    /// Tabla nueva (areasrestaurant) con fallback a la legacy (areas).</summary>
    private static Dictionary<string, string> LeerAreas(SqlConnection cn, Dictionary<string, HashSet<string>> cap)
    {
        var areas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? sql = null;
        // Uses areasrestaurant when it has idarearestaurant, else areas when it has idarea, else
        // returns an empty map so every area name becomes "". Ids are cast to text to compare with
        // ticket and table area ids, so "02" and "2" remain distinct keys.
        if (Tiene(cap, "areasrestaurant", "idarearestaurant"))
            sql = "SELECT CAST(idarearestaurant AS varchar(40)) AS id, descripcion AS nombre FROM areasrestaurant";
        else if (Tiene(cap, "areas", "idarea"))
            sql = "SELECT CAST(idarea AS varchar(40)) AS id, nombre FROM areas";
        if (sql == null) return areas;
        using var cmd = new SqlCommand(sql, cn);
        cmd.CommandTimeout = 15;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var id = Texto(reader["id"]);
            var nombre = Texto(reader["nombre"]);
            // Rows with a null id or name are skipped. A repeated id keeps the last name read.
            if (id != null && nombre != null) areas[id.Trim()] = nombre;
        }
        return areas;
    }

    /// <summary>
    /// Returns "" rather than null for an unknown or missing id, so the area field is written as an
    /// empty string.
    /// </summary>
    private static string NombreArea(Dictionary<string, string> areas, object? idArea)
    {
        var id = Texto(idArea)?.Trim();
        return id != null && areas.TryGetValue(id, out var n) ? n : "";
    }

    /// <summary>Mesas del salon: catalogo (mesas) fusionado con los cheques
    /// abiertos (tempcheques con mesa, no pagados ni cancelados).</summary>
    private static string LeerMesas(SqlConnection cn, Dictionary<string, HashSet<string>> cap)
    {
        var areas = LeerAreas(cn, cap);
        // Open tickets keyed by table name, case-insensitively, so "a1" and "A1" merge into one
        // table. Each entry holds the waiter, total cents, earliest open time, whether any ticket
        // was printed, the area id, and the folios used later for partidas.
        var abiertas = new Dictionary<string, (string? mesero, long total, DateTime? fecha, bool impreso, string? area, List<long> folios)>(StringComparer.OrdinalIgnoreCase);
        // Pedidos a domicilio no son mesas: tienen su propio dominio
        // (domicilio_abierto, fuente Envios).
        bool idArea = Tiene(cap, "tempcheques", "idarearestaurant");
        if (!idArea)
            Console.Error.WriteLine("collector: tempcheques sin idarearestaurant; no se puede separar domicilio de mesas");
        // Area ids "2", "02", "3" and "03" are filtered out, while a NULL area is kept. Without
        // the column nothing is filtered, and delivery tickets that carry a table value show up as
        // tables.
        string filtroDomicilio = idArea
            ? "AND (t.idarearestaurant IS NULL OR CAST(t.idarearestaurant AS varchar(40)) NOT IN ('2','02','3','03'))"
            : "";
        // El estado 'impreso' del cheque diferencia "Por pagar" (ya se le va a
        // cobrar) de "Ocupada" (sigue pendiente).
        using (var cmd = new SqlCommand($@"
SELECT t.folio, t.mesa, ISNULL(m.nombre, t.idmesero) AS mesero, t.fecha, t.total, t.impreso,
       {(idArea ? "CAST(t.idarearestaurant AS varchar(40))" : "NULL")} AS area_id
FROM tempcheques t LEFT JOIN meseros m ON m.idmesero = t.idmesero
WHERE t.pagado = 0 AND t.cancelado = 0 AND t.mesa IS NOT NULL AND LTRIM(RTRIM(t.mesa)) <> '' {filtroDomicilio}
ORDER BY t.fecha", cn))
        {
            cmd.CommandTimeout = 15;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var mesa = Texto(reader["mesa"])?.Trim();
                if (string.IsNullOrEmpty(mesa)) continue;
                // A NULL or zero folio still counts toward the table's state but adds no folio, so
                // it contributes no partidas.
                long folio = reader["folio"] is DBNull ? 0 : Convert.ToInt64(reader["folio"]);
                var mesero = Texto(reader["mesero"]);
                var total = Centavos(reader["total"]);
                DateTime? fecha = reader["fecha"] is DBNull ? null : Convert.ToDateTime(reader["fecha"]);
                bool impreso = Convert.ToInt32(reader["impreso"]) == 1;
                var area = Texto(reader["area_id"]);
                var nueva = (mesero, total, fecha, impreso, area, folio > 0 ? new List<long> { folio } : new List<long>());
                if (abiertas.TryGetValue(mesa, out var prev))
                {
                    // Misma mesa con varios cheques: se suma, no se reemplaza.
                    prev.folios.AddRange(nueva.Item6);
                    // A second ticket on the same table adds its total and folios, keeps the first
                    // non-null waiter and area, keeps the earlier open time, and marks the table
                    // printed if either ticket is. For tickets of 12000 and 8000 cents, the table
                    // shows 20000 cents and the older time.
                    abiertas[mesa] = (prev.mesero ?? nueva.mesero, prev.total + nueva.total,
                        prev.fecha.HasValue && nueva.fecha.HasValue ? (prev.fecha.Value < nueva.fecha.Value ? prev.fecha : nueva.fecha) : (prev.fecha ?? nueva.fecha),
                        prev.impreso || nueva.impreso, prev.area ?? nueva.area, prev.folios);
                }
                else
                {
                    abiertas[mesa] = nueva;
                }
            }
        }

        // Partidas de las mesas abiertas, de UNA sola lectura.
        var partidasPorMesa = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Skipped when tempcheqdet or its foliodet column is missing, or when no table is
            // open. Any failure here is caught below and loses only the partidas, not the tables.
            if (HayTabla(cap, "tempcheqdet") && Tiene(cap, "tempcheqdet", "foliodet") && abiertas.Count > 0)
            {
                // Maps each folio back to its table; a folio listed under two tables keeps the
                // last one.
                var folioAMesa = new Dictionary<long, string>();
                foreach (var kv in abiertas)
                    foreach (var f in kv.Value.folios) folioAMesa[f] = kv.Key;
                if (folioAMesa.Count > 0)
                {
                    var lista = string.Join(",", folioAMesa.Keys);
                    var acum = new Dictionary<string, Dictionary<string, (decimal, long)>>(StringComparer.OrdinalIgnoreCase);
                    using (var cmd = new SqlCommand(
                        "SELECT d.foliodet, ISNULL(p.descripcion, d.idproducto) AS producto, g.descripcion AS grupo, " +
                        "d.cantidad, d.precio " +
                        "FROM tempcheqdet d LEFT JOIN productos p ON p.idproducto = d.idproducto " +
                        "LEFT JOIN grupos g ON g.idgrupo = p.idgrupo " +
                        "WHERE d.foliodet IN (" + lista + ")", cn))
                    {
                        cmd.CommandTimeout = 15;
                        using var r = cmd.ExecuteReader();
                        while (r.Read())
                        {
                            long fol = Convert.ToInt64(r["foliodet"]);
                            if (!folioAMesa.TryGetValue(fol, out var mesa)) continue;
                            string prod = Texto(r["producto"]) ?? "", grupo = Texto(r["grupo"]);
                            // Items are grouped per table, not per folio, so several tickets on
                            // one table merge into one partidas list keyed by product and group.
                            string clave = prod + "\u0001" + grupo;
                            decimal cant = Convert.ToDecimal(r["cantidad"]);
                            long importe = Centavos(cant * Convert.ToDecimal(r["precio"]));
                            if (!acum.TryGetValue(mesa, out var d)) acum[mesa] = d = new Dictionary<string, (decimal, long)>();
                            d.TryGetValue(clave, out var prev);
                            d[clave] = (prev.Item1 + cant, prev.Item2 + importe);
                        }
                        foreach (var kv in acum)
                        {
                            var partidas = new List<Dictionary<string, object>>();
                            foreach (var e in kv.Value)
                            {
                                var x = e.Key.Split('\u0001');
                                partidas.Add(new Dictionary<string, object>
                                {
                                    ["producto"] = x[0],
                                    ["grupo"] = x.Length > 1 && x[1].Length > 0 ? x[1] : null,
                                    ["cantidad"] = e.Value.Item1,
                                    ["importe_centavos"] = e.Value.Item2
                                });
                            }
                            if (partidas.Count > 0) partidasPorMesa[kv.Key] = partidas;
                        }
                    }
                }
            }
        }
        catch (Exception e) { Console.Error.WriteLine("collector: partidas de mesas no leidas: " + e.Message.Split('\n')[0]); }

        // Serializa las mesas. Con o sin partidas: si con ellas no cabe, manda
        // la misma foto sin detalle en vez de descartar el dominio.
        string Construir(bool conPartidas)
        {
            // Rebuilds the whole array on each call. conPartidas only decides whether partidas are
            // written, so both calls describe the same tables with the same states.
            var sb = new StringBuilder("[");
            bool first = true;
            // Appends one table object. first is shared across every call within one Construir, so
            // commas go only between objects. Partidas are written only when conPartidas is set
            // and the list is non-empty.
            void Emitir(string mesa, string? area, string estado, string? mesero, long total, DateTime? fecha, List<Dictionary<string, object>>? partidas)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('{');
                Campo(sb, "mesa", mesa); sb.Append(',');
                Campo(sb, "area", area); sb.Append(',');
                Campo(sb, "estado", estado); sb.Append(',');
                Campo(sb, "mesero", mesero); sb.Append(',');
                Num(sb, "total_centavos", total); sb.Append(',');
                Campo(sb, "abierta_desde", fecha.HasValue ? fecha.Value.ToString("yyyy-MM-ddTHH:mm:ss") : null);
                if (conPartidas && partidas != null && partidas.Count > 0)
                {
                    sb.Append(",\"partidas\":[");
                    bool pf = true;
                    foreach (var p in partidas)
                    {
                        if (!pf) sb.Append(',');
                        pf = false;
                        sb.Append('{');
                        Campo(sb, "producto", p["producto"]); sb.Append(',');
                        Campo(sb, "grupo", p["grupo"]); sb.Append(',');
                        sb.Append("\"cantidad\":").Append(((decimal)p["cantidad"]).ToString("0.##", CultureInfo.InvariantCulture)); sb.Append(',');
                        Num(sb, "importe_centavos", (long)p["importe_centavos"]);
                        sb.Append('}');
                    }
                    sb.Append(']');
                }
                sb.Append('}');
            }

            // Records tables already written, so open tickets on catalog tables are not written a
            // second time.
            var emitidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (HayTabla(cap, "mesas"))
            {
                // Missing estatus_ocupacion or idarearestaurant columns are selected as NULL. The
                // state then rests on open tickets alone and the area name becomes "". Catalog
                // rows are read fully into a list before any Emitir call.
                bool conEstatus = Tiene(cap, "mesas", "estatus_ocupacion");
                bool conArea = Tiene(cap, "mesas", "idarearestaurant");
                string sqlMesas = $"SELECT idmesa, {(conArea ? "CAST(idarearestaurant AS varchar(40))" : "NULL")} AS area_id, {(conEstatus ? "estatus_ocupacion" : "NULL")} AS estatus FROM mesas ORDER BY idmesa";
                var catalogo = new List<(string mesa, string? area, int? estatus)>();
                using (var cmd = new SqlCommand(sqlMesas, cn))
                {
                    cmd.CommandTimeout = 15;
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var idmesa = Texto(reader["idmesa"]);
                        if (string.IsNullOrEmpty(idmesa)) continue;
                        catalogo.Add((idmesa!, Texto(reader["area_id"]),
                            reader["estatus"] is DBNull ? null : Convert.ToInt32(reader["estatus"])));
                    }
                }
                foreach (var (mesa, area, estatus) in catalogo)
                {
                    emitidas.Add(mesa);
                    var areaNombre = NombreArea(areas, area);
                    // An open ticket wins: "Por pagar" when printed, "Ocupada" otherwise. Without
                    // one, a nonzero estatus gives "Ocupada" with no waiter, total or time.
                    // Otherwise the table is "Libre".
                    if (abiertas.TryGetValue(mesa, out var ped))
                        Emitir(mesa, areaNombre, ped.impreso ? "Por pagar" : "Ocupada", ped.mesero, ped.total, ped.fecha, Partidas(mesa));
                    else if (estatus.HasValue && estatus.Value != 0)
                        Emitir(mesa, areaNombre, "Ocupada", null, 0, null, null);
                    else
                        Emitir(mesa, areaNombre, "Libre", null, 0, null, null);
                }
            }
            // Mesas con pedido abierto que no estan en el catalogo (sin mesa fija).
            foreach (var kv in abiertas)
            {
                // Open tickets whose table is not in the catalog follow the catalog rows; so do
                // all of them when the mesas table is missing. Their area name comes from the
                // ticket's own area id.
                if (emitidas.Contains(kv.Key)) continue;
                emitidas.Add(kv.Key);
                Emitir(kv.Key, NombreArea(areas, kv.Value.area), kv.Value.impreso ? "Por pagar" : "Ocupada", kv.Value.mesero, kv.Value.total, kv.Value.fecha, Partidas(kv.Key));
            }
            // Only a warning; the array is not truncated here.
            if (emitidas.Count > 950)
                Console.Error.WriteLine("collector: mas de 950 mesas; el servicio recortara el dominio");

            List<Dictionary<string, object>>? Partidas(string mesa) =>
                partidasPorMesa.TryGetValue(mesa, out var p) ? p : null;

            return sb.Append(']').ToString();
        }
        // Same 500,000-byte limit as the other domains: first with partidas, then without.
        var json = Construir(true);
        if (Encoding.UTF8.GetByteCount(json) > 500_000) json = Construir(false);
        return json;
    }

    /// <summary>Pedidos a domicilio abiertos, fuente Envios del monitor.
    ///
    /// Se adjunta y no se mete en cuentas ni mesas a proposito: cuentas es el
    /// total cobrado POR TURNO y mesas_snapshot excluye los pedidos a
    /// domicilio. Un dominio propio no puede afectar a los otros dos.
    ///
    /// Abiertos = de tempcheques, los no pagados o aun sin entregar; de
    /// cheques, los cobrados hoy sin entregar que no sigan en tempcheques.</summary>
    private static string LeerDomicilio(SqlConnection cn, Dictionary<string, HashSet<string>> cap, DateTime fecha)
    {
        // Sin idarearestaurant no hay forma segura de separar mesas de
        // domicilio.
        if (!Tiene(cap, "tempcheques", "idarearestaurant"))
        {
            Console.Error.WriteLine("collector: tempcheques sin idarearestaurant; domicilio no clasificable");
            return "[]";
        }
        // Temporary-ticket orders are read first and paid cheques after. Each source fills its own
        // folio list, so partidas come from the matching detail table.
        var pedidos = new List<Dictionary<string, object>>();
        var folios = new List<long>();
        var foliosCh = new List<long>();
        LeerPedidos(cn, cap, "tempcheques", "T", fecha, pedidos, folios);
        LeerPedidos(cn, cap, "cheques", "C", fecha, pedidos, foliosCh);
        // Because tempcheques rows come first, the 200 cap drops paid cheques before any open
        // temporary order. The folio lists are not trimmed, and partidas for dropped orders find
        // no entry in AdjuntarPartidasPedido's map.
        if (pedidos.Count > 200)
        {
            Console.Error.WriteLine("collector: mas de 200 pedidos a domicilio; se recorta");
            pedidos = pedidos.Take(200).ToList();
        }
        AdjuntarPartidasPedido(cn, pedidos, folios, "tempcheqdet");
        AdjuntarPartidasPedido(cn, pedidos, foliosCh, "cheqdet");
        var json = SerializarPedidos(pedidos, true);
        if (Encoding.UTF8.GetByteCount(json) > 500_000) json = SerializarPedidos(pedidos, false);
        return json;
    }

    /// <summary>
    /// Reads delivery orders from one table into pedidos and their folios into folios. Each column
    /// expression falls back to a constant or plain column when the capability map lacks the
    /// column, so one query shape serves tables with different schemas.
    /// </summary>
    private static void LeerPedidos(SqlConnection cn, Dictionary<string, HashSet<string>> cap, string tabla, string src, DateTime fecha,
        List<Dictionary<string, object>> pedidos, List<long> folios)
    {
        bool T(string col) => Tiene(cap, tabla, col);
        // The order number is orden unless it is NULL or 0, then the folio. Further down, the
        // final total is totalconcargo unless it is NULL or 0, then total.
        string pedido = T("orden") ? "ISNULL(NULLIF(t.orden, 0), t.folio)" : "t.folio";
        string dom = T("status_domicilio") ? "ISNULL(t.status_domicilio, 0)" : "0";
        string arribo = T("arriborepartidor") ? "t.arriborepartidor" : "NULL";
        string salida = T("salidarepartidor") ? "t.salidarepartidor" : "NULL";
        string empaque = T("empaquetado") ? "t.empaquetado" : "NULL";
        string estacion = T("estacion") ? "t.estacion" : "NULL";
        string cargo = T("cargo") ? "ISNULL(t.cargo, 0)" : "0";
        string final = T("totalconcargo") ? "ISNULL(NULLIF(t.totalconcargo, 0), t.total)" : "t.total";
        var z = ZonaSql(cap, tabla, "t");
        // Only area ids "2" and "02" count as delivery, after trimming the cast id.
        string soloDom = "LTRIM(RTRIM(ISNULL(CAST(t.idarearestaurant AS varchar(40)), ''))) IN ('2','02')";
        // For tempcheques there is no date filter. A non-cancelled delivery ticket stays open
        // while unpaid, at any status. A paid one stays open only while its status is below 4 and
        // no return is recorded. For cheques, only paid tickets of the business date below status
        // 4 with no return are taken.
        string filtro = src == "T"
            // status_domicilio 4 y arribo del repartidor en pagados: SR deja
            // registros viejos abiertos al reusar folio.
            ? $"t.cancelado = 0 AND {soloDom} AND (t.pagado = 0 OR {dom} < 4) AND ({arribo} IS NULL OR t.pagado = 0)"
            // Al liberar un pedido SR copia la fila a cheques SIN borrarla de
            // tempcheques, con foliotempcheques apuntando al original. Se omite
            // lo ya exportado por tempcheques.
            : $"t.pagado = 1 AND t.cancelado = 0 AND CAST(t.fecha AS date) = @fecha AND {soloDom} AND {dom} < 4 AND {arribo} IS NULL" +
              (T("foliotempcheques") ? " AND NOT EXISTS (SELECT 1 FROM tempcheques t2 WHERE t2.folio = t.foliotempcheques)" : "");
        using var cmd = new SqlCommand($@"
SELECT {pedido} AS pedido, t.folio, t.fecha, t.total, {final} AS total_final, {cargo} AS cargo,
       {dom} AS status_dom, {arribo} AS arribo, {salida} AS salida, {empaque} AS empaquetado,
       {estacion} AS estacion, t.idturno, ISNULL(m.nombre, t.idmesero) AS repartidor,
       t.impreso, t.pagado, {z.expr} AS zona
FROM {tabla} t LEFT JOIN meseros m ON m.idmesero = t.idmesero{z.join}
WHERE {filtro}
ORDER BY t.fecha", cn);
        // @fecha is bound only for cheques, the only filter that refers to it.
        if (src == "C") cmd.Parameters.AddWithValue("@fecha", fecha.Date);
        cmd.CommandTimeout = 15;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var folio = Convert.ToInt64(reader["folio"]);
            var status = Convert.ToInt32(reader["status_dom"]);
            // Arribo registrado = regreso, aunque el status no haya avanzado.
            int st = !(reader["arribo"] is DBNull) && status < 4 ? 4 : status;
            // Effective status 0 to 3 gives kitchen, ready, assigned and en route. Every other
            // value, including negatives, gives delivered. Status 3 with an arribo time is raised
            // to 4 and so becomes "Entregado". Stages 1 and 2 share the etapa "listo".
            var (etapa, etiqueta) = st switch
            {
                0 => ("cocina", "En cocina"),
                1 => ("listo", "Listo"),
                2 => ("listo", "Asignado"),
                3 => ("ruta", "En ruta"),
                _ => ("entregado", "Entregado")
            };
            // pedido falls back to the folio text when the order expression is blank.
            // envio_centavos is the delivery charge, 0 when the cargo column is absent. zona
            // follows the same preference order as in cuentas.
            pedidos.Add(new Dictionary<string, object>
            {
                ["pedido"] = Texto(reader["pedido"]) ?? folio.ToString(),
                ["estado"] = etiqueta,
                ["etapa"] = etapa,
                ["total_centavos"] = Centavos(reader["total_final"]),
                ["envio_centavos"] = Centavos(reader["cargo"]),
                ["estacion"] = Texto(reader["estacion"]),
                ["turno"] = Texto(reader["idturno"]),
                ["repartidor"] = Texto(reader["repartidor"]),
                ["zona"] = Texto(reader["zona"]),
                ["impreso"] = Convert.ToInt32(reader["impreso"]) == 1,
                ["pagado"] = Convert.ToInt32(reader["pagado"]) == 1,
                ["abierto_at"] = FechaHora(reader["fecha"]),
                ["empaquetado_at"] = FechaHora(reader["empaquetado"]),
                ["salida_at"] = FechaHora(reader["salida"]),
                // Marcadores para adjuntar partidas despues (no se serializan).
                ["_src"] = src,
                ["_folio"] = folio
            });
            folios.Add(folio);
        }
    }

    /// <summary>
    /// Like AdjuntarDetalle, but grouped by product name only, with no group, courtesy or payment
    /// data. Detail tables other than "tempcheqdet" are treated as source C. Quantities and rounded
    /// amounts per product are summed per folio and set as partidas on the matching order.
    /// </summary>
    private static void AdjuntarPartidasPedido(SqlConnection cn, List<Dictionary<string, object>> pedidos, List<long> folios, string tablaDet)
    {
        if (folios.Count == 0) return;
        char src = tablaDet == "tempcheqdet" ? 'T' : 'C';
        // Keyed by folio within one source, so orders from the other table never receive these
        // rows.
        var porFolio = pedidos.Where(p => (string)p["_src"] == src.ToString()).ToDictionary(p => (long)p["_folio"], p => p);
        var lista = string.Join(",", folios);
        var acum = new Dictionary<long, Dictionary<string, (decimal, long)>>();
        using var cmd = new SqlCommand(
            $"SELECT d.foliodet, ISNULL(p.descripcion, d.idproducto) AS producto, d.cantidad, d.precio " +
            $"FROM {tablaDet} d LEFT JOIN productos p ON p.idproducto = d.idproducto WHERE d.foliodet IN ({lista})", cn);
        cmd.CommandTimeout = 15;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            long fol = Convert.ToInt64(r["foliodet"]);
            string prod = Texto(r["producto"]) ?? "";
            decimal cant = Convert.ToDecimal(r["cantidad"]);
            long importe = Centavos(cant * Convert.ToDecimal(r["precio"]));
            if (!acum.TryGetValue(fol, out var d)) acum[fol] = d = new Dictionary<string, (decimal, long)>();
            d.TryGetValue(prod, out var prev);
            d[prod] = (prev.Item1 + cant, prev.Item2 + importe);
        }
        foreach (var kv in acum)
        {
            if (!porFolio.TryGetValue(kv.Key, out var p)) continue;
            p["partidas"] = kv.Value.Select(e => new Dictionary<string, object>
            {
                ["producto"] = e.Key,
                ["cantidad"] = e.Value.Item1,
                ["importe_centavos"] = e.Value.Item2
            }).ToList();
        }
    }

    /// <summary>
    /// Writes orders in a fixed field order. Null fields such as zona or salida_at are written as
    /// JSON null rather than omitted. Partidas appear only with detalle true, and only on orders
    /// that have them.
    /// </summary>
    private static string SerializarPedidos(List<Dictionary<string, object>> pedidos, bool detalle)
    {
        var sb = new StringBuilder("[");
        bool first = true;
        foreach (var p in pedidos)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append('{');
            Campo(sb, "pedido", p["pedido"]); sb.Append(',');
            Campo(sb, "estado", p["estado"]); sb.Append(',');
            Campo(sb, "etapa", p["etapa"]); sb.Append(',');
            Num(sb, "total_centavos", (long)p["total_centavos"]); sb.Append(',');
            Num(sb, "envio_centavos", (long)p["envio_centavos"]); sb.Append(',');
            Campo(sb, "estacion", p["estacion"]); sb.Append(',');
            Campo(sb, "turno", p["turno"]); sb.Append(',');
            Campo(sb, "repartidor", p["repartidor"]); sb.Append(',');
            Campo(sb, "zona", p["zona"]); sb.Append(',');
            CampoBool(sb, "impreso", (bool)p["impreso"]); sb.Append(',');
            CampoBool(sb, "pagado", (bool)p["pagado"]); sb.Append(',');
            Campo(sb, "abierto_at", p["abierto_at"]); sb.Append(',');
            Campo(sb, "empaquetado_at", p["empaquetado_at"]); sb.Append(',');
            Campo(sb, "salida_at", p["salida_at"]);
            if (detalle && p.TryGetValue("partidas", out var partObj))
            {
                sb.Append(",\"partidas\":[");
                bool pf = true;
                foreach (var part in (List<Dictionary<string, object>>)partObj)
                {
                    if (!pf) sb.Append(',');
                    pf = false;
                    sb.Append('{');
                    Campo(sb, "producto", part["producto"]); sb.Append(',');
                    sb.Append("\"cantidad\":").Append(((decimal)part["cantidad"]).ToString("0.##", CultureInfo.InvariantCulture)); sb.Append(',');
                    Num(sb, "importe_centavos", (long)part["importe_centavos"]);
                    sb.Append('}');
                }
                sb.Append(']');
            }
            sb.Append('}');
        }
        return sb.Append(']').ToString();
    }

    /// <summary>
    /// Writes "nombre":"value" with JSON string escaping, or "nombre":null for a null value. The
    /// name is appended unescaped, so callers pass only literal names. Non-string values go through
    /// Convert.ToString and end up as quoted text.
    /// </summary>
    private static void Campo(StringBuilder sb, string nombre, object? valor)
    {
        sb.Append('"').Append(nombre).Append("\":");
        if (valor == null) { sb.Append("null"); return; }
        sb.Append('"');
        var s = Convert.ToString(valor)!;
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// Unquoted integer value, used for every cents field.
    /// </summary>
    private static void Num(StringBuilder sb, string nombre, long valor) =>
        sb.Append('"').Append(nombre).Append("\":").Append(valor);

    /// <summary>
    /// Writes the JSON literals true and false, which bool.ToString would capitalize.
    /// </summary>
    private static void CampoBool(StringBuilder sb, string nombre, bool valor) =>
        sb.Append('"').Append(nombre).Append("\":").Append(valor ? "true" : "false");
}
