using System.Diagnostics;
using System.Text.Json;
using Npgsql;
using Xunit;

namespace Collector.Tests;

/// <summary>Levanta el stand-in de SQL Server y crea bases de prueba en PostgreSQL (rol sa de test.sh).</summary>
public sealed class StandInFixture : IDisposable
{
    public const string Password = "Clave.Prueba1";
    public static readonly string Root = FindRoot();
    /// <summary>
    /// BaseDirectory ends with a separator; trimming it makes GetDirectoryName drop the framework
    /// folder, e.g. ".../bin/Debug/net10.0/" gives "Debug".
    /// </summary>
    private static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);
    private readonly Process standIn;
    public int Port { get; }

    public StandInFixture()
    {
        // Port 0 lets the server take a free port, which it reports on its first output line.
        standIn = Process.Start(new ProcessStartInfo("dotnet", [Built("stubs/sqlserver", "sqlserver-standin"), "--port", "0"])
        {
            RedirectStandardOutput = true
        })!;
        var first = standIn.StandardOutput.ReadLine() ?? throw new InvalidOperationException("el stand-in no arrancó");
        // The port is the sixth space-separated word of that line, with its trailing comma
        // removed; a different line format breaks this.
        Port = int.Parse(first.Split(' ')[5].TrimEnd(','));
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public static string Built(string project, string assembly) =>
        Path.Combine(Root, project, "bin", Configuration, "net10.0", assembly + ".dll");

    public static NpgsqlConnection Open(string database = "postgres")
    {
        // Without pooling every dispose really ends the session, so dropping a database is not
        // held up by an idle connection.
        var cn = new NpgsqlConnection($"Host=localhost;Username=sa;Password={Password};Database={database};Pooling=false");
        cn.Open();
        return cn;
    }

    /// <summary>Base nueva con schema.sql.</summary>
    public static string CreateDatabase(string name)
    {
        using (var cn = Open())
        {
            // FORCE ends sessions still open on a database left by an earlier run.
            new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", cn).ExecuteNonQuery();
            new NpgsqlCommand($"CREATE DATABASE {name}", cn).ExecuteNonQuery();
        }
        using var db = Open(name);
        // The whole schema file runs as one multi-statement command.
        new NpgsqlCommand(File.ReadAllText(Path.Combine(Root, "stubs/sqlserver/schema.sql")), db).ExecuteNonQuery();
        return name;
    }

    public void Dispose() => standIn.Kill();
}

public sealed class CollectorTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// Must match the --business-date passed to the collector.
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 10);

    private static void Insert(string database, string table, string columns, params object?[][] rows)
    {
        using var cn = StandInFixture.Open(database);
        int n = columns.Split(',').Length;
        foreach (var row in rows)
        {
            // Placeholders $1..$n follow the column count; each row must give exactly n values in
            // column order.
            using var cmd = new NpgsqlCommand($"INSERT INTO {table} ({columns}) VALUES ({string.Join(",", Enumerable.Range(1, n).Select(i => "$" + i))})", cn);
            // Null becomes DBNull.Value so it is sent as SQL NULL.
            foreach (var value in row) cmd.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
            cmd.ExecuteNonQuery();
        }
    }

    private (int Code, string[] Lines, string Err) Run(params string[] args) => RunWith(StandInFixture.Password, args);

    private static (int Code, string[] Lines, string Err) RunWith(string password, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet", [StandInFixture.Built("Collector", "collector"), .. args])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        info.Environment["WELTELOR_LTE_SQL_PASSWORD"] = password;
        using var p = Process.Start(info)!;
        // stderr is drained asynchronously while stdout is read, so a full unread pipe cannot
        // block the child.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // A trailing newline adds no line; each line holds one JSON document.
        return (p.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries), err.Result);
    }

    private string[] Collect(string database, params string[] extra)
    {
        var (code, lines, err) = Run(["--server", $"localhost,{standIn.Port}", "--database", database, "--business-date", "2026-12-10", .. extra]);
        Assert.True(code == 0, err);
        return lines;
    }

    private static JsonElement[] Records(string line) =>
        JsonDocument.Parse(line).RootElement.GetProperty("registros").EnumerateArray().ToArray();

    private static string? S(JsonElement e, string name) => e.GetProperty(name).GetString();

    private const string Check = "folio,seriefolio,fecha,cierre,mesa,idmesero,idturno,pagado,cancelado,impreso,subtotal,total,idarearestaurant,idcliente,iddireccion,status_domicilio,arriborepartidor";

    private static object?[] Cheque(long folio, DateTime fecha, string? mesa, int turno, int pagado, int cancelado, int impreso, decimal total, string? area,
        string? cliente = null, int? statusDomicilio = null, DateTime? arribo = null) =>
        [folio, "A", fecha, fecha.AddMinutes(40), mesa, "M1", turno, pagado, cancelado, impreso, total, total, area, cliente, cliente is null ? null : "D1", statusDomicilio, arribo];

    [Fact]
    public void BusinessDayExportsTheFourDomainsInOrder()
    {
        var db = StandInFixture.CreateDatabase("colector_dia");
        var noon = Day.AddHours(12);
        Insert(db, "turnos", "idturno,apertura,cierre,cajero,idestacion", [7, Day.AddHours(8), Day.AddHours(23), "Ana", "CAJA1"]);
        Insert(db, "meseros", "idmesero,nombre", ["M1", "Luis"]);
        Insert(db, "grupos", "idgrupo,descripcion", ["G1", "Bebidas"]);
        Insert(db, "productos", "idproducto,descripcion,idgrupo", ["P1", "Cafe", "G1"], ["P2", "Pan", null]);
        Insert(db, "formasdepago", "idformadepago,descripcion", ["EF", "Efectivo"], ["TC", "Tarjeta"]);
        Insert(db, "areasrestaurant", "idarearestaurant,descripcion", ["1", "Salon"], ["2", "Domicilio"]);
        // A blank district makes the zone come from colonia COL1 and then Z1, which gives
        // "Oriente".
        Insert(db, "direccionesdomicilio", "idcliente,iddireccion,idcolonia,district", ["C1", "D1", "COL1", " "]);
        Insert(db, "colonias", "idcolonia,descripcion,idzona", ["COL1", "Centro", "Z1"]);
        Insert(db, "zonasdomicilio", "idzona,descripcion", ["Z1", "Oriente"]);
        // 102 is from the previous day and 103 is neither paid nor printed, so neither is
        // exported. Cancelled 101 is kept, and its area "02" still counts as delivery.
        Insert(db, "cheques", Check,
            Cheque(100, noon, "5", 7, 1, 0, 1, 170.26m, "1"),
            Cheque(101, noon, null, 7, 1, 1, 1, 50m, "02", cliente: "C1"),
            Cheque(102, Day.AddDays(-1), "5", 6, 1, 0, 1, 10m, "1"),
            Cheque(103, noon, "5", 7, 0, 0, 0, 10m, "1"),
            Cheque(105, noon, null, 7, 1, 0, 1, 90m, "2", statusDomicilio: 1),
            Cheque(106, noon, null, 7, 1, 0, 1, 90m, "2", statusDomicilio: 1, arribo: noon.AddHours(1)));
        // Lines with a null or "0" courtesy are charged: Cafe 3 x 30.50 = 9150 cents. The "1" line
        // (Pan, 1000) is still listed and adds 1000 to cortesias_centavos.
        Insert(db, "cheqdet", "foliodet,idproducto,cantidad,precio,idcortesia",
            [100L, "P1", 2m, 30.5m, null], [100L, "P1", 1m, 30.5m, "0"], [100L, "P2", 1m, 10m, "1"]);
        // Payments of the same form are summed: 100 + 50.26 gives 15026 cents.
        Insert(db, "chequespagos", "folio,idformadepago,importe", [100L, "EF", 100m], [100L, "EF", 50.26m], [100L, "TC", 20m]);
        Insert(db, "mesas", "idmesa,idarearestaurant,estatus_ocupacion", ["5", "1", 0], ["6", "1", 0], ["7", "1", 1]);
        // 100 repeats a cheques row and is exported once. 104 is paid and is exported from here.
        // The unpaid 200-203 feed only tables and delivery.
        Insert(db, "tempcheques", Check,
            Cheque(100, noon, "5", 7, 1, 0, 1, 170.26m, "1"),
            Cheque(104, noon, "8", 7, 1, 0, 1, 12m, "1"),
            Cheque(200, noon, "6", 7, 0, 0, 0, 50m, "1"),
            Cheque(201, noon.AddMinutes(5), "6", 7, 0, 0, 1, 30.5m, "1"),
            Cheque(202, noon, "9", 7, 0, 0, 0, 15m, null),
            Cheque(203, noon, "D", 7, 0, 0, 0, 99m, "2", statusDomicilio: 3));
        // Mismo folio que un cheque de otra serie: cada detalle va a la cuenta de su tabla.
        Insert(db, "tempcheques", "folio,seriefolio,fecha,pagado,total", [106L, "B", noon, 1, 10m]);
        // Folio 106 gives 2 x 5 = 1000 cents, which lands on series B, not on the A cheque.
        Insert(db, "tempcheqdet", "foliodet,idproducto,cantidad,precio,idcortesia", [104L, "P2", 1m, 12m, null], [106L, "P2", 2m, 5m, null]);

        var lines = Collect(db);

        // The four domains always come out in this order, one line each.
        Assert.Equal(["cuentas", "turnos", "mesas_snapshot", "domicilio_abierto"],
            lines.Select(l => JsonDocument.Parse(l).RootElement.GetProperty("dominio").GetString()));
        var cuentas = Records(lines[0]);
        // 106 appears twice: series A from cheques and series B from tempcheques.
        Assert.Equal(["100", "101", "104", "105", "106", "106"], cuentas.Select(c => S(c, "folio")));
        Assert.Equal(1000, cuentas.Single(c => S(c, "clave_logica") == "sr:1:B:106").GetProperty("partidas")[0].GetProperty("importe_centavos").GetInt64());
        var pagada = cuentas[0];
        Assert.Equal(("pagada", "salon", "Luis", 1000L), (S(pagada, "estado"), S(pagada, "canal"), S(pagada, "mesero"), pagada.GetProperty("cortesias_centavos").GetInt64()));
        Assert.Equal("sr:1:A:100", S(pagada, "clave_logica"));
        Assert.Equal("[{\"producto\":\"Cafe\",\"grupo\":\"Bebidas\",\"cantidad\":3,\"importe_centavos\":9150},{\"producto\":\"Pan\",\"grupo\":null,\"cantidad\":1,\"importe_centavos\":1000}]",
            pagada.GetProperty("partidas").GetRawText());
        Assert.Equal("[{\"forma\":\"Efectivo\",\"tipo\":\"pago\",\"importe_centavos\":15026},{\"forma\":\"Tarjeta\",\"tipo\":\"pago\",\"importe_centavos\":2000}]",
            pagada.GetProperty("pagos").GetRawText());
        Assert.Equal(("cancelada", "domicilio", "Oriente"), (S(cuentas[1], "estado"), S(cuentas[1], "canal"), S(cuentas[1], "zona")));
        Assert.Equal(1200, cuentas[2].GetProperty("partidas")[0].GetProperty("importe_centavos").GetInt64());
        Assert.Equal("domicilio", S(cuentas[3], "canal"));

        var turno = Assert.Single(Records(lines[1]));
        // The folios of shift 7 span 100 to 106; 102 belongs to shift 6 and does not count.
        Assert.Equal(("turno:1:7", "100", "106", "2026-12-10T08:00:00", "2026-12-10T23:00:00"),
            (S(turno, "clave_logica"), S(turno, "folio_inicial"), S(turno, "folio_final"), S(turno, "abierto_at"), S(turno, "cerrado_at")));

        // Table 6 sums 5000 + 3050 = 8050 cents across two open accounts, one of them printed.
        // Table 7 is busy only by estatus_ocupacion. Table 9 has no mesas row but has an open
        // account. Table 8 (paid 104) and "D" (delivery area) are left out.
        Assert.Equal(["5 Libre 0", "6 Por pagar 8050", "7 Ocupada 0", "9 Ocupada 1500"],
            Records(lines[2]).Select(m => $"{S(m, "mesa")} {S(m, "estado")} {m.GetProperty("total_centavos").GetInt64()}"));

        // 106 is excluded because its arrival is set; status 3 gives "ruta" and status 1 gives
        // "listo".
        Assert.Equal(["203 ruta", "105 listo"], Records(lines[3]).Select(p => $"{S(p, "pedido")} {S(p, "etapa")}"));
    }

    [Fact]
    public void FechaOperativaTakesTheDayOfTheLatestShift()
    {
        var db = StandInFixture.CreateDatabase("colector_operativa");
        // The latest shift opened the day before, so --fecha-operativa takes that day instead of
        // the argument.
        Insert(db, "turnos", "idturno,apertura", [1, Day.AddDays(-3)], [2, Day.AddDays(-1).AddHours(9)]);
        Insert(db, "cheques", Check, Cheque(300, Day.AddDays(-1).AddHours(13), "1", 2, 1, 0, 1, 20m, "1"));

        var (code, lines, _) = Run("--server", $"localhost,{standIn.Port}", "--database", db, "--business-date", "2026-12-10", "--fecha-operativa");

        Assert.Equal(0, code);
        Assert.Equal("300", S(Assert.Single(Records(lines[0])), "folio"));
    }

    [Fact]
    public void BadArgumentsExitWithTwoAndPrintNothing()
    {
        // A date not in year-month-day form exits with 2 and leaves stdout empty.
        var (code, lines, err) = Run("--server", "localhost,1", "--database", "x", "--business-date", "10/12/2026");

        Assert.Equal((2, 0), (code, lines.Length));
        Assert.Contains("argumentos invalidos", err);
    }

    [Fact]
    public void NoReachableServerExitsWithOneAndPrintsNothing()
    {
        // Nothing listens on port 1: exit 1 and no output.
        var (code, lines, _) = Run("--server", "localhost,1", "--database", "x", "--business-date", "2026-12-10");

        Assert.Equal((1, 0), (code, lines.Length));
    }

    [Fact]
    public void ConnectionRules()
    {
        var db = StandInFixture.CreateDatabase("colector_conexion");

        // Contraseña SQL equivocada: el login se rechaza.
        var (code, lines, err) = RunWith("otra", "--server", $"localhost,{standIn.Port}", "--database", db, "--business-date", "2026-12-10");
        Assert.Equal((1, 0), (code, lines.Length));
        Assert.Contains("Login failed for user 'sa'", err);

        // El usuario SQL sale del perfil de config.json cuya clave_id se pasa.
        using (var cn = StandInFixture.Open(db))
            new NpgsqlCommand($"""
                DO $$BEGIN CREATE ROLE lector_k1 LOGIN PASSWORD '{StandInFixture.Password}';
                EXCEPTION WHEN duplicate_object THEN NULL; END$$;
                GRANT SELECT ON ALL TABLES IN SCHEMA public TO lector_k1;
                """, cn).ExecuteNonQuery();
        // A machine-wide folder: the file is deleted in finally so it cannot leak into other
        // tests.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Weltelor", "LTE");
        var config = Path.Combine(folder, "config.json");
        Directory.CreateDirectory(folder);
        File.WriteAllText(config, $$$"""
            {"conexion_sr":{"usuario_sql":"raiz"},
             "perfiles":[{"clave_id":"K0","conexion_sr":{"usuario_sql":"otro","base_datos":"{{{db}}}"}},
                         {"clave_id":"K1","conexion_sr":{"usuario_sql":"lector_k1"}}]}
            """);
        try
        {
            (code, lines, err) = Run("--server", $"localhost,{standIn.Port}", "--database", db, "--business-date", "2026-12-10", "--clave-id", "K1");
        }
        finally { File.Delete(config); }
        Assert.True(code == 0, err);
        // The collector reports the chosen user on stderr.
        Assert.Contains("usuario_sql=lector_k1", err);
    }

    [Fact]
    public void SchemaAndClockRules()
    {
        // Sin idarearestaurant no se separa el domicilio: todo es salón y domicilio queda vacío.
        var db = StandInFixture.CreateDatabase("colector_sin_area");
        using (var cn = StandInFixture.Open(db))
            new NpgsqlCommand("ALTER TABLE cheques DROP COLUMN idarearestaurant; ALTER TABLE tempcheques DROP COLUMN idarearestaurant", cn).ExecuteNonQuery();
        const string columns = "folio,seriefolio,fecha,cierre,mesa,pagado,cancelado,impreso,total,status_domicilio";
        var noon = Day.AddHours(12);
        // A closing time before 2000 is ignored, so pagado_at falls back to fecha.
        Insert(db, "cheques", columns, [400L, "A", noon, new DateTime(1899, 12, 30), "1", 1, 0, 1, 10m, 1]);
        Insert(db, "tempcheques", columns, [401L, "A", noon, null, "D", 0, 0, 0, 10m, 1]);
        Insert(db, "turnos", "idturno,apertura,cierre", [9, noon, new DateTime(1899, 12, 30)]);

        var lines = Collect(db);

        var cuenta = Assert.Single(Records(lines[0]));
        Assert.Equal("salon", S(cuenta, "canal"));
        Assert.Empty(Records(lines[3]));
        // Una fecha anterior a 2000 es basura: cierre cae a la fecha y el turno queda sin cierre.
        Assert.Equal("2026-12-10T12:00:00", S(cuenta, "pagado_at"));
        Assert.Equal(JsonValueKind.Null, Assert.Single(Records(lines[1])).GetProperty("cerrado_at").ValueKind);
    }
}
