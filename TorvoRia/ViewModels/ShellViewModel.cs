using System.IO;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using TorvoRia.Core;

namespace TorvoRia.ViewModels;

/// <summary>Una página de la navegación: su título y su view model.</summary>
public sealed record ShellPage(string Title, ObservableObject Content);

/// <summary>
/// Lee el estado del agente cada pocos segundos y lo reparte entre las páginas. En
/// demostración usa el estado incrustado y no toca archivos ni la tubería.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The next wait starts only after a refresh ends, so slow reads never overlap.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private readonly LocalAgentGateway gateway;
    private readonly string localRoot;
    private CancellationTokenSource? polling;
    private AgentState? lastState;
    /// <summary>
    /// Null shows the agent's own view; a claveId shows that profile's view.
    /// </summary>
    private string? chosenProfile;
    /// <summary>
    /// Settings load once, on the first refresh, so later polls do not overwrite what the user is
    /// editing.
    /// </summary>
    private bool settingsLoaded;

    public bool IsDemo { get; }
    public bool IsSupportMode { get; }
    public bool IsLab { get; }
    public ControlViewModel Control { get; }
    public SyncViewModel Sync { get; } = new();
    public BatchesViewModel Batches { get; }
    public EventsViewModel Events { get; }
    public VerificationViewModel Verification { get; }
    public SettingsViewModel Settings { get; }
    public IReadOnlyList<ShellPage> Pages { get; }

    [ObservableProperty] private ShellPage selectedPage;
    [ObservableProperty] private string connectorStatus = "Comprobando el conector";
    [ObservableProperty] private bool canPulse;

    /// <summary>Lo que recibe OwnerAccessWindow: null en demostración o sin estado legible.</summary>
    [ObservableProperty] private LocalAgentGateway? accessGateway;

    /// <summary>Avisa a la ventana que el punto del servicio debe empezar o dejar de latir.</summary>
    public event Action? MotionStateChanged;

    public ShellViewModel(LocalAgentGateway gateway, string localRoot, bool demo, bool support, bool lab)
    {
        this.gateway = gateway;
        this.localRoot = localRoot;
        (IsDemo, IsSupportMode, IsLab) = (demo, support, lab);
        // Index 4 is "Revisar conexión" (the Verification page). The lambda runs after Pages is
        // set, and reordering Pages changes where Details goes.
        Control = new ControlViewModel(SendAsync, () => SelectedPage = Pages![4], OpenServices, ChangeAutoStartAsync, support, SelectProfile);
        Batches = new BatchesViewModel(() => SendAsync(AgentCommand.SyncNow), support);
        Events = new EventsViewModel(OpenLogs, support);
        Verification = new VerificationViewModel(() => SendAsync(AgentCommand.TestConnection), support);
        // A null gateway makes Settings read and save nothing in demo.
        Settings = new SettingsViewModel(demo ? null : gateway);
        Pages =
        [
            new("Inicio", Control),
            new("Sincronización", Sync),
            new("Envíos", Batches),
            new("Eventos", Events),
            new("Revisar conexión", Verification),
            new("Conexión avanzada", Settings)
        ];
        selectedPage = Pages[0];
    }

    public void Start()
    {
        // A second Start does nothing while polling runs.
        if (polling is not null) return;
        polling = new CancellationTokenSource();
        // Fire-and-forget: PollAsync absorbs the cancellation raised by Dispose.
        _ = PollAsync(polling.Token);
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await RefreshAsync(cancellationToken);
                await Task.Delay(PollInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Una lectura del estado aplicada a todas las páginas.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // The flag is set before the await, so a refresh that overlaps this one does not load the
        // settings twice.
        if (!settingsLoaded)
        {
            settingsLoaded = true;
            await Settings.LoadAsync();
        }
        // Demo builds DemoState once and then reapplies lastState, so a profile choice sticks; the
        // gateway is never read.
        Apply(IsDemo ? lastState ?? DemoState.Create() : await gateway.ReadStateAsync(cancellationToken));
    }

    private void Apply(AgentState state)
    {
        lastState = state;
        var view = chosenProfile is null ? state : state.ProfileView(chosenProfile);
        // Demo always allows sending, because SendAsync answers with its demo message. Otherwise
        // the state must be available, fresh and not stopped.
        bool canSend = IsDemo || (view.IsAvailable && !view.IsStale && !UserFacingStatus.IsStopped(view.ServiceStatus));
        ConnectorStatus = UserFacingStatus.Service(view);
        if (view.IsAvailable) Control.Apply(view, ConnectorStatus, canSend, IsDemo);
        else Control.SetUnavailable();
        Sync.Apply(view);
        Batches.Apply(view, canSend);
        Events.Apply(view);
        Verification.Apply(view, canSend);
        Settings.Apply(view);
        // OwnerAccessWindow gets no gateway in demo or while the state cannot be read.
        AccessGateway = IsDemo || !view.IsAvailable ? null : gateway;
        // Both statuses are tested against ServiceStatus; a stale state never pulses.
        bool pulse = view.IsAvailable && !view.IsStale && view.ServiceStatus is "ejecutando" or "sincronizando";
        // The window is notified only when pulsing actually turns on or off.
        if (pulse == CanPulse) return;
        CanPulse = pulse;
        MotionStateChanged?.Invoke();
    }

    private void SelectProfile(string? claveId)
    {
        chosenProfile = claveId;
        // The new profile shows at once, without waiting for the next poll.
        if (lastState is not null) Apply(lastState);
    }

    private async Task<string> SendAsync(AgentCommand command)
    {
        if (IsDemo) return "Demostración: no se envió ninguna orden al agente.";
        try
        {
            await gateway.SendCommandAsync(command, CancellationToken.None);
        }
        catch (Exception)
        {
            return "No se pudo entregar la orden al agente. Revisa que el servicio LTE esté iniciado.";
        }
        // The default arm covers TestConnection and any other command.
        return command switch
        {
            AgentCommand.Restart => "Se pidió al agente que se reinicie.",
            AgentCommand.Stop => "Se pidió al agente que se detenga.",
            AgentCommand.SyncNow => "Se pidió una sincronización. El avance aparecerá en unos segundos.",
            _ => "Se pidió una nueva comprobación de la conexión. El resultado aparecerá en unos segundos."
        };
    }

    private async Task<(bool Success, string Message)> ChangeAutoStartAsync(bool enabled)
    {
        if (IsDemo) return (false, "Demostración: no se cambió el inicio con Windows.");
        // Reads the file afresh instead of the copy held by Settings, so only StartWithWindows
        // changes over the current contents.
        var config = await gateway.ReadConfigAsync(CancellationToken.None);
        if (!config.IsAvailable) return (false, config.AvailabilityDetail);
        config.StartWithWindows = enabled;
        try
        {
            await gateway.SaveConfigAsync(config, CancellationToken.None);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (false, "No se pudo guardar el cambio en la configuración del agente.");
        }
        return (true, enabled ? "El conector iniciará con Windows." : "El conector ya no iniciará con Windows.");
    }

    private void OpenServices() => Open("services.msc");

    private void OpenLogs()
    {
        var logs = Path.Combine(localRoot, "logs");
        // Created first so the folder opens even before the agent has written any log.
        Directory.CreateDirectory(logs);
        Open(logs);
    }

    private static void Open(string target)
    {
        // Shell execution lets a folder or an .msc file open with its associated program; the
        // process is not awaited.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception) { /* Sin el programa o la carpeta no hay nada más que hacer. */ }
    }

    public void Dispose()
    {
        // Cancel first so PollAsync ends quietly, then release the source.
        polling?.Cancel();
        polling?.Dispose();
    }
}
