using System.IO;
using System.Net;
using System.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorvoRia.Core;

namespace TorvoRia.ViewModels;

/// <summary>
/// Conexión con SoftRestaurant y cadencias, editadas sobre una copia de config.json. La
/// contraseña SQL no se guarda: se entrega al agente para la clave del perfil y se olvida.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>Null en demostración: nada se lee ni se guarda.</summary>
    private readonly LocalAgentGateway? gateway;
    /// <summary>
    /// Save edits a copy of this and replaces it only after the write succeeds, so the next save
    /// starts from what is on disk.
    /// </summary>
    private AgentConfig loaded = new();
    /// <summary>
    /// Owned here: disposed when replaced or forgotten.
    /// </summary>
    private SecureString? password;
    /// <summary>
    /// Empty until the first Apply; Save then falls back to the KeyId of the config.
    /// </summary>
    private string claveId = "";

    /// <summary>
    /// Raised on every forget, including demo, so the view can empty the password box.
    /// </summary>
    public event Action? PasswordCleared;

    public IReadOnlyList<string> Modes { get; } = ["lista", "manual"];
    public IReadOnlyList<string> Authentications { get; } = ["windows", "sql"];
    /// <summary>
    /// The values must match the entries of Modes and Authentications, because IsManual and
    /// IsSqlAuthentication compare these literals.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsManual))] private string mode = "lista";
    [ObservableProperty] private string server = ".";
    [ObservableProperty] private string instance = "";
    [ObservableProperty] private string database = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsSqlAuthentication))] private string authentication = "windows";
    [ObservableProperty] private string sqlUser = "";
    [ObservableProperty] private int tablesSeconds = 15;
    [ObservableProperty] private int accountsSeconds = 30;
    [ObservableProperty] private int shiftsSeconds = 30;
    [ObservableProperty] private int healthSeconds = 60;
    [ObservableProperty] private IReadOnlyList<DatabaseOption> databases = [];
    [ObservableProperty] private DatabaseOption? selectedDatabase;
    [ObservableProperty] private string sqlPasswordStatus = "Sin confirmar";
    [ObservableProperty] private string agentKeyStatus = "Sin confirmar";
    [ObservableProperty] private string message = "";

    public SettingsViewModel(LocalAgentGateway? gateway) => this.gateway = gateway;

    public bool IsManual => Mode == "manual";
    public bool IsSqlAuthentication => Authentication == "sql";

    public async Task LoadAsync()
    {
        // In demo the defaults are shown. An unreadable config is kept with IsAvailable false,
        // which blocks Save.
        loaded = gateway is null ? new AgentConfig() : await gateway.ReadConfigAsync(CancellationToken.None);
        var connection = loaded.Connection;
        (Mode, Server, Instance, Database, Authentication, SqlUser) =
            (connection.Mode, connection.Server, connection.Instance, connection.Database, connection.Authentication, connection.SqlUser);
        var cadences = loaded.Cadences;
        (TablesSeconds, AccountsSeconds, ShiftsSeconds, HealthSeconds) = (cadences.Tables, cadences.Accounts, cadences.Shifts, cadences.Health);
        Message = loaded.IsAvailable ? "" : loaded.AvailabilityDetail;
    }

    public void Apply(AgentState state)
    {
        claveId = state.ClaveId;
        var options = state.Discovery.Select(found => new DatabaseOption(found.Server, found.Instance, found.Database)).ToArray();
        // Reassigned only when the discovery list changes, so a refresh every two seconds does not
        // rebuild the list the user is choosing from.
        if (!options.SequenceEqual(Databases)) Databases = options;
        // Null when the typed server, instance and database match no discovered option; the change
        // handler ignores null, so typed values stay.
        SelectedDatabase = Databases.FirstOrDefault(option => option.Server == Server && option.Instance == Instance && option.Database == Database);
        SqlPasswordStatus = state.SqlPasswordConfigured ? "Configurada" : "Sin configurar";
        AgentKeyStatus = state.AgentKeyConfigured ? "Configurada" : "Sin configurar";
    }

    partial void OnSelectedDatabaseChanged(DatabaseOption? value)
    {
        if (value is null) return;
        (Server, Instance, Database) = (value.Server, value.Instance, value.Database);
    }

    /// <summary>Recibe la contraseña de la caja en cada tecla; el último valor reemplaza al anterior.</summary>
    public void ReceivePassword(SecureString value)
    {
        // The previous SecureString is disposed and this instance takes ownership of the new one.
        password?.Dispose();
        password = value;
    }

    [RelayCommand]
    private async Task Save()
    {
        if (gateway is null)
        {
            // Demo still clears the box, so nothing typed lingers in memory.
            ForgetPassword();
            Message = "Demostración: no se guardó ningún cambio.";
            return;
        }
        // Only a config that was actually read is edited and written back; an unreadable one is
        // left untouched.
        if (!loaded.IsAvailable)
        {
            Message = "No se guardó: la configuración actual del agente no se pudo leer.";
            return;
        }
        // Editing a copy keeps loaded unchanged if the write fails.
        var edited = loaded.Copy();
        edited.Connection.Mode = Mode;
        edited.Connection.Server = Server;
        edited.Connection.Instance = Instance;
        edited.Connection.Database = Database;
        edited.Connection.Authentication = Authentication;
        edited.Connection.SqlUser = SqlUser;
        edited.Cadences.Tables = TablesSeconds;
        edited.Cadences.Accounts = AccountsSeconds;
        edited.Cadences.Shifts = ShiftsSeconds;
        edited.Cadences.Health = HealthSeconds;
        try
        {
            await gateway.SaveConfigAsync(edited, CancellationToken.None);
            loaded = edited;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Message = "No se pudo guardar la configuración del agente.";
            return;
        }
        // Without a password only the config is written; no pipe message is sent.
        if (password is not { Length: > 0 })
        {
            Message = "Configuración guardada. El agente la tomará en su siguiente ciclo.";
            return;
        }
        try
        {
            // The claveId the agent published wins over the one in the file. The plain string
            // exists only for this call.
            await gateway.SendSqlPasswordAsync(claveId.Length > 0 ? claveId : edited.KeyId, new NetworkCredential("", password).Password, CancellationToken.None);
            Message = "Configuración guardada y contraseña SQL entregada al agente.";
        }
        catch (Exception)
        {
            Message = "La configuración se guardó, pero no se pudo entregar la contraseña SQL al agente. Revisa que el servicio LTE esté iniciado.";
        }
        finally
        {
            // The password is forgotten whether delivery worked or not.
            ForgetPassword();
        }
    }

    private void ForgetPassword()
    {
        password?.Dispose();
        password = null;
        PasswordCleared?.Invoke();
    }
}
