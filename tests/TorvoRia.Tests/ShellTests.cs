/*
 * Exercises the shell view models against a temporary directory that stands in for the agent's
 * folder, plus a fake agent listening on the agent's named pipe. Each test writes a JSON state
 * file, and sometimes a config file, with optional backdating. It then builds a ShellViewModel,
 * calls RefreshAsync and checks what each page exposes. Tests that send commands start a PipeAgent
 * first and read back the JSON requests it collected. Because every test shares one pipe name,
 * parallel execution is turned off for the assembly.
 */
using System.IO.Pipes;
using System.Security;
using System.Text.Json;
using TorvoRia.Core;
using TorvoRia.ViewModels;
using Xunit;

// La tubería del agente tiene un solo nombre: las pruebas no corren en paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvoRia.Tests;

/// <summary>Escucha la tubería como lo haría el agente y guarda cada solicitud.</summary>
internal sealed class PipeAgent : IDisposable
{
    /// <summary>
    /// Cancelled by Dispose. It is only observed while the loop waits for a client.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Written by the listener task and read by the test thread, so every access locks on the list
    /// itself.
    /// </summary>
    private readonly List<JsonElement> requests = [];
    private readonly Task loop;

    /// <summary>
    /// Listening starts on the thread pool as soon as the agent is constructed.
    /// </summary>
    public PipeAgent() => loop = Task.Run(ListenAsync);

    /// <summary>
    /// Treats each client connection as exactly one request. It reads the stream until the client
    /// closes its end and parses the whole body as a single JSON document.
    /// </summary>
    private async Task ListenAsync()
    {
        var server = Listen();
        while (true)
        {
            // Cancellation is only seen here. A client that has already connected is read to
            // completion, and the loop then stops at the next wait.
            try { await server.WaitForConnectionAsync(stop.Token); }
            catch (OperationCanceledException) { server.Dispose(); return; }
            // The next instance exists before this one closes, so the pipe never stops listening.
            var next = Listen();
            // The body is buffered because CopyToAsync only finishes when the writer closes the
            // pipe.
            var body = new MemoryStream();
            await server.CopyToAsync(body);
            await server.DisposeAsync();
            // Clone detaches the element from its JsonDocument, so the stored request stays usable
            // after the document is gone.
            lock (requests) requests.Add(JsonDocument.Parse(body.ToArray()).RootElement.Clone());
            server = next;
        }
    }

    /// <summary>
    /// Creates an inbound, byte-mode, asynchronous instance. Allowing the maximum number of
    /// instances lets the next instance coexist with the one being read.
    /// </summary>
    private static NamedPipeServerStream Listen() =>
        new(LocalAgentGateway.PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds in all, until count requests have
    /// arrived, then returns a snapshot. If fewer arrive, it returns only those, so length
    /// assertions in the tests expose missing requests.
    /// </summary>
    public JsonElement[] Received(int count)
    {
        for (int i = 0; i < 100 && Count < count; i++) Thread.Sleep(50);
        lock (requests) return [.. requests];
    }

    private int Count { get { lock (requests) return requests.Count; } }

    /// <summary>
    /// Cancels the wait and blocks until the loop has disposed its pipe instance. The next test can
    /// then open the same pipe name.
    /// </summary>
    public void Dispose()
    {
        stop.Cancel();
        loop.Wait();
    }
}

/// <summary>
/// Each test gets a fresh temporary directory. Dispose removes it recursively, along with any state
/// or config files the test wrote.
/// </summary>
public sealed class ShellTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("torvoria-").FullName;

    /// <summary>
    /// The directory is passed both to the gateway and to the shell. The demo and support flags
    /// follow it in that order, and the last argument is always false here.
    /// </summary>
    private ShellViewModel Shell(bool support = false, bool demo = false) => new(new LocalAgentGateway(root), root, demo, support, false);

    /// <summary>
    /// Serializes an anonymous object into estado-ui.json and backdates its write time by age. The
    /// default of zero counts as fresh, while the three-minute age used below makes the state
    /// stale.
    /// </summary>
    private void WriteState(object state, TimeSpan age = default)
    {
        var path = Path.Combine(root, "estado-ui.json");
        File.WriteAllText(path, JsonSerializer.Serialize(state));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
    }

    /// <summary>
    /// Builds a check entry named "sql" with an empty detail and the given status.
    /// </summary>
    private static object Check(string status) => new { name = "sql", status, detail = "" };

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The state value "ejecutando" is expected to read as "Conector activo", and both connection
    /// fields as "Conectado". Each command must arrive as a separate request carrying a "comando"
    /// field, in the order the commands were executed.
    /// </summary>
    [Fact]
    public async Task ControlPageIsFilledFromTheStateAndItsCommandsReachTheAgent()
    {
        WriteState(new { serviceStatus = "ejecutando", cloudStatus = "conectado", sqlDatabase = "sr_centro", sentCount = 12, appliedCount = 10, pendingCount = 2, checks = new[] { Check("ok") } });
        using var shell = Shell();
        await shell.RefreshAsync();
        var control = shell.Control;

        Assert.Equal(("Conector activo", "Conectado", "Conectado", "sr_centro", 12, 10, 2),
            (control.ServiceStatus, control.SourceStatus, control.CloudStatus, control.Database, control.SentCount, control.AppliedCount, control.PendingCount));
        // The agent is scoped to this block, so the pipe closes before AutoStart, which only
        // writes config.json.
        using (var agent = new PipeAgent())
        {
            await control.SyncCommand.ExecuteAsync(null);
            await control.RestartCommand.ExecuteAsync(null);
            await control.StopCommand.ExecuteAsync(null);
            Assert.Equal(["sincronizar", "reiniciar", "detener"], agent.Received(3).Select(r => r.GetProperty("comando").GetString()));
        }
        Assert.Equal("Se pidió al agente que se detenga.", control.ActionMessage);
        // The test expects synchronizing to be true right after the sync request, even though the
        // state never set it and no refresh followed.
        Assert.True(control.IsSynchronizing);

        await control.AutoStartCommand.ExecuteAsync(null);
        Assert.True(JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "config.json"))).RootElement.GetProperty("iniciar_con_windows").GetBoolean());
        Assert.True(control.StartWithWindows);

        // DetailsCommand is expected to navigate, placing the verification page into the selected
        // page.
        control.DetailsCommand.Execute(null);
        Assert.Same(shell.Verification, shell.SelectedPage.Content);
    }

    /// <summary>
    /// The domain and status filters combine. Cuentas plus Pendiente leaves only id 2, and
    /// switching the domain to Turnos keeps Pendiente, which yields nothing and an explanatory
    /// message.
    /// </summary>
    [Fact]
    public async Task BatchesAreFilteredByDomainAndStatus()
    {
        WriteState(new
        {
            serviceStatus = "ejecutando",
            batches = new[]
            {
                new { domain = "cuentas", status = "aplicado", id = "1" },
                new { domain = "cuentas", status = "pendiente", id = "2" },
                new { domain = "turnos", status = "aplicado", id = "3" }
            }
        });
        using var shell = Shell();
        await shell.RefreshAsync();
        var batches = shell.Batches;

        Assert.Equal(["Todos", "Cuentas", "Turnos"], batches.DomainFilters);
        batches.SelectedDomain = "Cuentas";
        // Order() is needed because the test does not fix the order of the filtered list.
        Assert.Equal(["1", "2"], batches.Batches.Select(b => b.Id).Order());
        batches.SelectedStatus = "Pendiente";
        Assert.Equal("2", Assert.Single(batches.Batches).Id);
        batches.SelectedDomain = "Turnos";
        Assert.Empty(batches.Batches);
        Assert.Equal("No hay envíos que coincidan con los filtros elegidos.", batches.EmptyMessage);
    }

    /// <summary>
    /// While paused, a refresh leaves the list untouched and the button reads "Reanudar". Resuming
    /// applies the newer state without another refresh, listing the 11:00 event before the 10:00
    /// one. The level "info" is shown as "Información".
    /// </summary>
    [Fact]
    public async Task EventsCanBePausedAndResumed()
    {
        WriteState(new { serviceStatus = "ejecutando", events = new[] { new { time = "2026-12-10T10:00:00Z", level = "info", message = "uno" } } });
        using var shell = Shell();
        await shell.RefreshAsync();
        Assert.Equal("Información", Assert.Single(shell.Events.Events).Level);

        shell.Events.TogglePauseCommand.Execute(null);
        WriteState(new
        {
            serviceStatus = "ejecutando",
            events = new[] { new { time = "2026-12-10T10:00:00Z", level = "info", message = "uno" }, new { time = "2026-12-10T11:00:00Z", level = "error", message = "dos" } }
        });
        await shell.RefreshAsync();
        Assert.Single(shell.Events.Events);
        Assert.Equal("Reanudar", shell.Events.PauseText);

        shell.Events.TogglePauseCommand.Execute(null);
        Assert.Equal(["dos", "uno"], shell.Events.Events.Select(e => e.Message));
    }

    /// <summary>
    /// Steps through four states in turn: no file, a file three minutes old, a failing check, and
    /// two passing checks. Each step is expected to produce its own result text.
    /// </summary>
    [Fact]
    public async Task VerificationResultFollowsTheState()
    {
        using var shell = Shell(support: true);
        await shell.RefreshAsync();
        Assert.StartsWith("El conector no está disponible.", shell.Verification.LastResult);

        WriteState(new { serviceStatus = "ejecutando", checks = new[] { Check("ok") } }, TimeSpan.FromMinutes(3));
        await shell.RefreshAsync();
        Assert.StartsWith("No se pudo actualizar la revisión.", shell.Verification.LastResult);

        WriteState(new { serviceStatus = "ejecutando", checks = new[] { Check("revisar") } });
        await shell.RefreshAsync();
        Assert.StartsWith("Hace falta revisar la conexión", shell.Verification.LastResult);
        // The check named "sql" is shown under a display name, and the status "revisar" is shown
        // as "Requiere revisión".
        Assert.Equal(("Conexión con SoftRestaurant", "Requiere revisión"), (shell.Verification.Checks[0].Name, shell.Verification.Checks[0].Status));

        WriteState(new { serviceStatus = "ejecutando", checks = new[] { Check("ok"), new { name = "datos", status = "ok", detail = "" } } });
        await shell.RefreshAsync();
        Assert.Equal("La última revisión confirmó la conexión con SoftRestaurant.", shell.Verification.LastResult);

        // The agent starts only now because the refreshes above read files and never use the pipe.
        using var agent = new PipeAgent();
        await shell.Verification.TestCommand.ExecuteAsync(null);
        Assert.Equal("comprobar_conexion", Assert.Single(agent.Received(1)).GetProperty("comando").GetString());
    }

    /// <summary>
    /// A percent of 120 is expected to be capped at 100, and "mesas_snapshot" is shown as "Mesas".
    /// The summary switches once initialSyncCompleted is true.
    /// </summary>
    [Fact]
    public async Task SyncPageShowsTheProgressOfEachDomain()
    {
        WriteState(new { serviceStatus = "sincronizando", isSynchronizing = true, domains = new[] { new { name = "cuentas", percent = 40 }, new { name = "mesas_snapshot", percent = 120 } } });
        using var shell = Shell();
        await shell.RefreshAsync();

        Assert.True(shell.Sync.IsSynchronizing);
        Assert.Equal(["Cuentas 40", "Mesas 100"], shell.Sync.Domains.Select(d => $"{d.Name} {d.Percent}"));
        Assert.Equal("Sincronizando por primera vez…", shell.Sync.Summary);

        WriteState(new { serviceStatus = "ejecutando", initialSyncCompleted = true });
        await shell.RefreshAsync();
        Assert.False(shell.Sync.IsSynchronizing);
        Assert.Equal("La primera sincronización está completa.", shell.Sync.Summary);
    }

    /// <summary>
    /// Saving must keep config keys the settings page does not edit, such as perfiles and
    /// llave_nueva, while replacing the connection block. The password must travel only over the
    /// pipe, tagged with the clave_id taken from the state.
    /// </summary>
    [Fact]
    public async Task SettingsAreSavedToConfigAndThePasswordIsDeliveredAndCleared()
    {
        File.WriteAllText(Path.Combine(root, "config.json"),
            """{"endpoint":"https://lte","perfiles":[{"clave_id":"K1"}],"llave_nueva":{"a":1},"conexion_sr":{"modo":"lista","servidor":".","base_datos":"vieja"}}""");
        WriteState(new { serviceStatus = "ejecutando", claveId = "K1", discovery = new[] { new { server = "SRV", instance = "DAG", database = "sr_nueva" } } });
        using var shell = Shell();
        await shell.RefreshAsync();
        var settings = shell.Settings;
        bool cleared = false;
        settings.PasswordCleared += () => cleared = true;

        // The single discovered database supplies server, instance and database, replacing the old
        // "." server and database name.
        settings.SelectedDatabase = Assert.Single(settings.Databases);
        settings.Authentication = "sql";
        settings.SqlUser = "lector";
        // TablesSeconds is expected to be saved as cadencias_s.mesas.
        settings.TablesSeconds = 20;
        var password = new SecureString();
        foreach (var c in "s3creta") password.AppendChar(c);
        settings.ReceivePassword(password);
        using (var agent = new PipeAgent())
        {
            await settings.SaveCommand.ExecuteAsync(null);
            var request = Assert.Single(agent.Received(1));
            Assert.Equal(("contrasena_sql", "K1", "s3creta"),
                (request.GetProperty("tipo").GetString(), request.GetProperty("clave_id").GetString(), request.GetProperty("contrasena").GetString()));
        }

        var text = File.ReadAllText(Path.Combine(root, "config.json"));
        var saved = JsonDocument.Parse(text).RootElement;
        var connection = saved.GetProperty("conexion_sr");
        Assert.Equal(("SRV", "DAG", "sr_nueva", "sql", "lector"), (connection.GetProperty("servidor").GetString(), connection.GetProperty("instancia").GetString(),
            connection.GetProperty("base_datos").GetString(), connection.GetProperty("autenticacion").GetString(), connection.GetProperty("usuario_sql").GetString()));
        Assert.Equal(20, saved.GetProperty("cadencias_s").GetProperty("mesas").GetInt32());
        Assert.Equal(("K1", 1), (saved.GetProperty("perfiles")[0].GetProperty("clave_id").GetString(), saved.GetProperty("llave_nueva").GetProperty("a").GetInt32()));
        // The secret must not appear anywhere in the saved text, and the PasswordCleared event
        // must have fired.
        Assert.DoesNotContain("s3creta", text);
        Assert.True(cleared);
        Assert.Equal("Configuración guardada y contraseña SQL entregada al agente.", settings.Message);
    }

    /// <summary>
    /// AccessGateway is exposed here because the agent is running.
    /// </summary>
    [Fact]
    public async Task ActivationAndBranchRequestsReachTheAgent()
    {
        WriteState(new { serviceStatus = "ejecutando" });
        using var shell = Shell();
        await shell.RefreshAsync();
        var gateway = Assert.IsType<LocalAgentGateway>(shell.AccessGateway);

        using var agent = new PipeAgent();
        await gateway.RequestActivationAsync("dueno@lte.mx", "clave", CancellationToken.None);
        await gateway.RequestActivationBranchAsync("S2", CancellationToken.None);
        // Each request's string values are joined with spaces in property order, so the first word
        // is the request type and the rest are its arguments.
        Assert.Equal(["activacion dueno@lte.mx clave", "activacion_sucursal S2"], agent.Received(2).Select(r =>
            string.Join(" ", r.EnumerateObject().Select(p => p.Value.GetString()))));
    }

    /// <summary>
    /// Demo mode is expected to show its embedded counts, expose no gateway, answer commands with a
    /// demo message and create no state file.
    /// </summary>
    [Fact]
    public async Task DemoModeShowsTheEmbeddedStateAndSendsNothing()
    {
        using var shell = Shell(demo: true);
        await shell.RefreshAsync();

        Assert.Equal(("softrestaurant_centro", true, 4, 4, 2), (shell.Control.Database, shell.Control.HasMultipleProfiles,
            shell.Batches.Batches.Count, shell.Sync.Domains.Count, shell.Settings.Databases.Count));
        Assert.Null(shell.AccessGateway);
        await shell.Control.SyncCommand.ExecuteAsync(null);
        Assert.StartsWith("Demostración", shell.Control.ActionMessage);
        Assert.False(File.Exists(Path.Combine(root, "estado-ui.json")));
    }

    /// <summary>
    /// A missing file and malformed JSON both count as unavailable, and the malformed case reports
    /// its own detail.
    /// </summary>
    [Fact]
    public async Task StalenessAndUnavailability()
    {
        var gateway = new LocalAgentGateway(root);
        Assert.False((await gateway.ReadStateAsync(CancellationToken.None)).IsAvailable);

        File.WriteAllText(Path.Combine(root, "estado-ui.json"), "{ roto");
        var broken = await gateway.ReadStateAsync(CancellationToken.None);
        Assert.Equal((false, "No se pudo leer el estado que publicó el agente."), (broken.IsAvailable, broken.AvailabilityDetail));

        WriteState(new { serviceStatus = "ejecutando" });
        var fresh = await gateway.ReadStateAsync(CancellationToken.None);
        // Reading an unchanged file a second time is expected to return the same object.
        Assert.Same(fresh, await gateway.ReadStateAsync(CancellationToken.None));
        Assert.NotNull(fresh.StateWrittenAt);

        // Backdating by three minutes leaves the state available but marks it stale.
        WriteState(new { serviceStatus = "ejecutando" }, TimeSpan.FromMinutes(3));
        var stale = await gateway.ReadStateAsync(CancellationToken.None);
        Assert.Equal((true, true), (stale.IsAvailable, stale.IsStale));
        Assert.Same(stale, await gateway.ReadStateAsync(CancellationToken.None));

        using var shell = Shell();
        await shell.RefreshAsync();
        // With stale state, the shell shows no news from the connector, an unconfirmed source, a
        // disabled sync command and no pulse.
        Assert.Equal(("Sin noticias del conector", "Sin confirmar", false, false),
            (shell.ConnectorStatus, shell.Control.SourceStatus, shell.Control.SyncCommand.CanExecute(null), shell.CanPulse));
    }

    /// <summary>
    /// Choosing the second profile swaps the shown database and count at once. The choice survives
    /// a refresh even though the state's top-level claveId is still K1.
    /// </summary>
    [Fact]
    public async Task ProfileChoiceShowsThatProfile()
    {
        WriteState(new
        {
            serviceStatus = "ejecutando",
            claveId = "K1",
            sqlDatabase = "sr_uno",
            sentCount = 5,
            perfiles = new[] { new { claveId = "K1", sqlDatabase = "sr_uno", sentCount = 5 }, new { claveId = "K2", sqlDatabase = "sr_dos", sentCount = 9 } }
        });
        using var shell = Shell();
        await shell.RefreshAsync();
        Assert.Equal(("K1", true), (shell.Control.SelectedProfile?.ClaveId, shell.Control.HasMultipleProfiles));

        shell.Control.SelectedProfile = shell.Control.Profiles[1];
        Assert.Equal(("sr_dos", 9, "K2"), (shell.Control.Database, shell.Control.SentCount, shell.Control.SelectedProfile?.ClaveId));
        await shell.RefreshAsync();
        Assert.Equal("sr_dos", shell.Control.Database);
    }

    /// <summary>
    /// Commands are disabled for "detenido" and enabled for "ejecutando", even when lastError is
    /// set. Deleting the state file makes the connector unavailable, disables stop and hides the
    /// gateway.
    /// </summary>
    [Fact]
    public async Task CommandsAreReadyOnlyWhileTheAgentRuns()
    {
        WriteState(new { serviceStatus = "detenido" });
        using var shell = Shell();
        await shell.RefreshAsync();
        Assert.Equal((false, false, false), (shell.Control.RestartCommand.CanExecute(null), shell.Batches.SyncCommand.CanExecute(null), shell.Verification.TestCommand.CanExecute(null)));

        WriteState(new { serviceStatus = "ejecutando", lastError = "x" });
        await shell.RefreshAsync();
        Assert.Equal((true, true, true), (shell.Control.RestartCommand.CanExecute(null), shell.Batches.SyncCommand.CanExecute(null), shell.Verification.TestCommand.CanExecute(null)));
        Assert.True(shell.CanPulse);

        File.Delete(Path.Combine(root, "estado-ui.json"));
        await shell.RefreshAsync();
        Assert.Equal(("Conector no disponible", false), (shell.Control.ServiceStatus, shell.Control.StopCommand.CanExecute(null)));
        Assert.Null(shell.AccessGateway);
    }

    /// <summary>
    /// No PipeAgent is started here, so delivery fails and the user-facing message asks them to
    /// check the service.
    /// </summary>
    [Fact]
    public async Task WithoutAnAgentListeningTheUserIsTold()
    {
        WriteState(new { serviceStatus = "ejecutando" });
        using var shell = Shell();
        await shell.RefreshAsync();

        await shell.Control.SyncCommand.ExecuteAsync(null);

        Assert.Equal("No se pudo entregar la orden al agente. Revisa que el servicio LTE esté iniciado.", shell.Control.ActionMessage);
    }
}
