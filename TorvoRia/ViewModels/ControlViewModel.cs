/*
 * Backs a control window for a local connector. Apply copies each AgentState snapshot into
 * bindable properties, and the commands pass user actions to delegates given to the constructor.
 * When the user asks for a sync, the window keeps its synchronizing indicator on until the agent
 * reports synchronizing or nine more non-synchronizing snapshots arrive. While Apply rebuilds the
 * profile list it sets a guard flag, so only a selection made by the user reaches the
 * selectProfile callback. The ready flag gates Restart, Stop, Sync and AutoStart, and each change
 * to it notifies those commands.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoRia.Core;

namespace TorvoRia.ViewModels;

public sealed partial class ControlViewModel(
    Func<AgentCommand, Task<string>> send,
    Action showDetails,
    Action openServices,
    Func<bool, Task<(bool Success, string Message)>> changeAutoStart,
    bool supportMode = false,
    Action<string?>? selectProfile = null)
    : ObservableObject
{
    public bool IsSupportMode { get; } = supportMode;
    private readonly Func<AgentCommand, Task<string>> send = send;
    private readonly Action showDetails = showDetails;
    private readonly Func<bool, Task<(bool Success, string Message)>> changeAutoStart = changeAutoStart;
    private readonly Action openServices = openServices;
    /// <summary>
    /// A missing callback becomes a no-op, so OnSelectedProfileChanged can call it without a null
    /// check.
    /// </summary>
    private readonly Action<string?> selectProfile = selectProfile ?? (_ => { });
    /// <summary>
    /// True only while Apply is rewriting Profiles and SelectedProfile.
    /// </summary>
    private bool applyingProfiles;
    [ObservableProperty] private IReadOnlyList<ProfileChoice> profiles = [];
    [ObservableProperty] private ProfileChoice? selectedProfile;
    [ObservableProperty] private bool hasMultipleProfiles;
    [ObservableProperty] private string serviceStatus = "Comprobando el conector";
    [ObservableProperty] private string lastUpdated = "Sin envíos registrados";
    [ObservableProperty] private string sourceStatus = "Sin confirmar";
    [ObservableProperty] private bool startWithWindows;
    [ObservableProperty] private string database = "";
    [ObservableProperty] private string sqlVersion = "";
    [ObservableProperty] private string cloudStatus = "Sin confirmar";
    [ObservableProperty] private int sentCount;
    [ObservableProperty] private int appliedCount;
    [ObservableProperty] private int pendingCount;
    [ObservableProperty] private string lastError = "";
    [ObservableProperty] private string actionMessage = "";
    [ObservableProperty] private bool isSynchronizing;
    [ObservableProperty] private string syncButtonText = "Sincronizar";
    private bool ready;
    private bool demoMode;
    /// <summary>
    /// Set by Sync outside demo mode; inFlightApplies counts the Apply calls since then.
    /// </summary>
    private bool syncRequestInFlight;
    private int inFlightApplies;

    public void Apply(AgentState state, string text, bool canSend, bool demo)
    {
        demoMode = demo;
        // Sincronización asíncrona: el laboratorio local responde rápido, pero el
        // progreso remoto puede tardar. No uses Task.Delay en la cola de estado:
        // bloquearía actualizaciones posteriores y haría que la ventana llegara tarde.
        if (state.IsSynchronizing)
        {
            // Once the agent reports a sync, its own state drives the indicator, so the local
            // request is dropped.
            syncRequestInFlight = false;
            inFlightApplies = 0;
        }
        else if (syncRequestInFlight && ++inFlightApplies > 8)
        {
            // The counter is pre-incremented: snapshots one to eight keep the request alive, and
            // the ninth clears it.
            syncRequestInFlight = false;
        }
        IsSynchronizing = state.IsSynchronizing || syncRequestInFlight;
        ServiceStatus = text;
        // A null LastUpdate yields a null string, which fails the pattern and falls back to the
        // placeholder text.
        LastUpdated = state.LastUpdate?.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") is { } local
            ? local
            : "Sin envíos registrados";
        StartWithWindows = state.StartWithWindows;
        // Shows "Conectado" only when the state is available, not stale and not stopped, and the
        // evidence is confirmed.
        SourceStatus = state.IsAvailable && !state.IsStale && !UserFacingStatus.IsStopped(state.ServiceStatus)
            ? UserFacingStatus.ConnectionEvidence(state) switch
            {
                UserFacingStatus.Evidence.Confirmed => "Conectado",
                UserFacingStatus.Evidence.NeedsAttention => "Requiere revisión",
                _ => "Sin confirmar"
            }
            : "Sin confirmar";
        CloudStatus = UserFacingStatus.DeliveryStatus(state, demo);
        Database = state.SqlDatabase;
        SqlVersion = state.SqlVersion;
        // The label is the database name if it is not blank. Otherwise it is the first eight
        // characters of Sucursal, so "ABCDEFGH123" becomes "Sucursal ABCDEFGH"; shorter values
        // show just "Sucursal".
        var choices = state.Perfiles.Select(p => new ProfileChoice(
            p.ClaveId,
            !string.IsNullOrWhiteSpace(p.SqlDatabase) ? p.SqlDatabase : p.Sucursal.Length >= 8 ? $"Sucursal {p.Sucursal[..8]}" : "Sucursal")).ToList();
        applyingProfiles = true;
        // The list is replaced only when the ClaveId sequence changes, so a snapshot with the same
        // ids keeps the current list and its labels.
        if (!choices.Select(c => c.ClaveId).SequenceEqual(Profiles.Select(c => c.ClaveId))) Profiles = choices;
        HasMultipleProfiles = choices.Count > 1;
        // Prefers the profile matching the state's ClaveId, then the first one, and is null for an
        // empty list.
        SelectedProfile = choices.FirstOrDefault(c => c.ClaveId == state.ClaveId) ?? choices.FirstOrDefault();
        applyingProfiles = false;
        SentCount = state.SentCount;
        AppliedCount = state.AppliedCount;
        PendingCount = state.PendingCount;
        // No duplicamos en pantalla el detalle técnico que ya aparece arriba; se revisa en Conexión avanzada.
        LastError = string.IsNullOrWhiteSpace(state.LastError) ? "" : "Hay un problema que requiere atención. Abre Revisar conexión para ver qué puedes hacer.";
        SetReady(canSend);
    }

    partial void OnSelectedProfileChanged(ProfileChoice? value)
    {
        // Clearing the selection passes null to the callback.
        if (!applyingProfiles) selectProfile(value?.ClaveId);
    }

    public void SetUnavailable()
    {
        // Counters, profiles and errors keep their last values; only status and readiness are
        // reset.
        syncRequestInFlight = false;
        IsSynchronizing = false;
        ServiceStatus = "Conector no disponible";
        SourceStatus = CloudStatus = "Sin confirmar";
        SetReady(false);
    }

    partial void OnIsSynchronizingChanged(bool value) => SyncButtonText = value ? "Sincronizando…" : "Sincronizar";

    private void SetReady(bool value)
    {
        // Skips notifying commands when readiness has not changed.
        if (ready == value) return;
        ready = value;
        RestartCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        SyncCommand.NotifyCanExecuteChanged();
        AutoStartCommand.NotifyCanExecuteChanged();
    }

    private bool CanSend() => ready;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task Restart() => ActionMessage = await send(AgentCommand.Restart);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task Stop() => ActionMessage = await send(AgentCommand.Stop);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task Sync()
    {
        // In demo mode no local sync indicator is shown; only the reply message appears.
        if (!demoMode)
        {
            syncRequestInFlight = true;
            inFlightApplies = 0;
            IsSynchronizing = true;
        }
        ActionMessage = await send(AgentCommand.SyncNow);
    }

    [RelayCommand]
    private void Details() => showDetails();

    private bool CanOpenServices() => IsSupportMode;

    [RelayCommand(CanExecute = nameof(CanOpenServices))]
    private void OpenServices()
    {
        // Repeats the support-mode check in case the command runs without CanExecute.
        if (IsSupportMode) openServices();
    }
    // Esta ventana solo representa el conector local. El acceso del cliente es una
    // página web separada y nunca debe presentarse desde el apagado informativo.
    private bool HasOwnerSession() => false;

    [RelayCommand(CanExecute = nameof(HasOwnerSession))]
    private void SignOut() => ActionMessage = "No hay una sesión del dueño en esta ventana.";
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task AutoStart()
    {
        // The target value is read before the await, so it reflects the toggle state when the
        // command started.
        var desired = !StartWithWindows;
        var change = await changeAutoStart(desired);
        ActionMessage = change.Message;
        // On failure the value is left unchanged and the property change is raised anyway, so a
        // bound toggle re-reads it and reverts.
        if (change.Success) StartWithWindows = desired;
        else OnPropertyChanged(nameof(StartWithWindows));
    }
}
