/*
 * Defines the agent state, activation and row types read from JSON, and the agent configuration
 * with its SR connection and cadence records under snake_case JSON names. AgentState carries
 * runtime-only availability flags that are excluded from JSON. WithAvailability and ProfileView
 * return shallow copies that overlay those flags or a profile's data, so the shared instance is
 * not changed. AgentConfig.Copy clones the configuration and gives the copy its own Connection and
 * Cadences records.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoRia.Core;

public sealed class AgentState
{
    public DateTimeOffset? LastUpdate { get; set; }
    public string ServiceStatus { get; set; } = "";
    public string LastError { get; set; } = "";
    public string SqlVersion { get; set; } = "";
    public string SqlDatabase { get; set; } = "";
    public string CloudStatus { get; set; } = "";
    public string Sucursal { get; set; } = "";
    public string ClaveId { get; set; } = "";
    /// <summary>
    /// Each profile is itself an AgentState, and ProfileView selects one by ClaveId.
    /// </summary>
    public List<AgentState> Perfiles { get; set; } = new();
    /// <summary>
    /// Holds the single cached result of WithAvailability, replaced whenever a new flag combination
    /// is requested.
    /// </summary>
    private AgentState? _availabilityView;

    /// <summary>
    /// Returns this when the flags already match, the cached view when that matches, and otherwise
    /// a shallow clone carrying the new flags, which becomes the cached view. For example, with
    /// IsAvailable true and IsStale false, calling (false, true, "x") twice returns the same clone
    /// both times.
    /// </summary>
    internal AgentState WithAvailability(bool available, bool stale, string detail)
    {
        if (IsAvailable == available && IsStale == stale && AvailabilityDetail == detail)
        {
            return this;
        }

        if (_availabilityView is { } existing &&
            existing.IsAvailable == available && existing.IsStale == stale && existing.AvailabilityDetail == detail)
        {
            return existing;
        }

        // MemberwiseClone is shallow, so the copy shares Perfiles, Batches and the other lists
        // with this instance.
        var copy = (AgentState)MemberwiseClone();
        // Cleared so the copy does not hand back this instance's cached view as its own.
        copy._availabilityView = null;
        copy.IsAvailable = available;
        copy.IsStale = stale;
        copy.AvailabilityDetail = detail;
        _availabilityView = copy;
        return copy;
    }

    /// <summary>
    /// Returns a clone of the first profile whose ClaveId equals claveId, or this when none matches
    /// or the match is this same object.
    /// </summary>
    internal AgentState ProfileView(string claveId)
    {
        var profile = Perfiles.FirstOrDefault(p => p.ClaveId == claveId);
        if (profile is null || ReferenceEquals(profile, this)) return this;
        var copy = (AgentState)profile.MemberwiseClone();
        copy._availabilityView = null;
        // The profile's own availability flags and write time are replaced with the parent's, so
        // the view reports the parent state's availability.
        copy.IsAvailable = IsAvailable;
        copy.IsStale = IsStale;
        copy.AvailabilityDetail = AvailabilityDetail;
        copy.StateWrittenAt = StateWrittenAt;
        // Keeping the parent's Perfiles and Activacion lets a later ProfileView call on this copy
        // still find the other profiles.
        copy.Perfiles = Perfiles;
        copy.Activacion = Activacion;
        return copy;
    }
    public List<BatchRow> Batches { get; set; } = new();
    public List<EventRow> Events { get; set; } = new();
    public List<CheckRow> Checks { get; set; } = new();
    public List<DomainProgress> Domains { get; set; } = new();
    public List<DatabaseChoice> Discovery { get; set; } = new();
    public int PendingCount { get; set; }
    public int SentCount { get; set; }
    public int AppliedCount { get; set; }
    public bool StartWithWindows { get; set; }
    public bool InitialSyncCompleted { get; set; }
    public bool IsSynchronizing { get; set; }
    public string ServiceAccountSid { get; set; } = "";
    public bool SqlPasswordConfigured { get; set; }
    public bool AgentKeyConfigured { get; set; }
    public DateTimeOffset? LastVerificationAt { get; set; }
    public ActivationState? Activacion { get; set; }
    /// <summary>
    /// The four ignored members are set at runtime and are never read from or written to JSON.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? StateWrittenAt { get; set; }
    [JsonIgnore]
    public bool IsAvailable { get; set; } = true;
    [JsonIgnore]
    public bool IsStale { get; set; }
    [JsonIgnore]
    public string AvailabilityDetail { get; set; } = "";
}

public sealed class ActivationState
{
    public string Estado { get; set; } = "";
    public string Mensaje { get; set; } = "";
    public List<ActivationBranch> Sucursales { get; set; } = new();
    public string? SucursalNombre { get; set; }
    public bool FaltaSr { get; set; }
    public DateTimeOffset? ActualizadoEn { get; set; }
}

public sealed class ActivationBranch
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    public bool EsMatriz { get; set; }
}

public sealed class BatchRow
{
    public DateTimeOffset? Time { get; set; }
    public string Domain { get; set; } = "";
    public string Status { get; set; } = "";
    public int Records { get; set; }
    public long Bytes { get; set; }
    public string Id { get; set; } = "";
}

public sealed class EventRow
{
    public DateTimeOffset? Time { get; set; }
    public string Level { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class CheckRow
{
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public string Detail { get; set; } = "";
}

public sealed class DomainProgress
{
    public string Name { get; set; } = "";
    public int Percent { get; set; }
}

public sealed class DatabaseChoice
{
    public string Server { get; set; } = "";
    public string Instance { get; set; } = "";
    public string Database { get; set; } = "";
}

public sealed class AgentConfig
{
    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = "";

    [JsonPropertyName("sucursal")]
    public string BranchId { get; set; } = "";

    [JsonPropertyName("clave_id")]
    public string KeyId { get; set; } = "";

    [JsonPropertyName("modo_prueba_local")]
    public bool LocalTestMode { get; set; }

    /// <summary>
    /// Initializer values act as defaults when the JSON omits the key.
    /// </summary>
    [JsonPropertyName("zona_horaria")]
    public string TimeZoneId { get; set; } = "America/Mexico_City";

    [JsonPropertyName("iniciar_con_windows")]
    public bool StartWithWindows { get; set; }

    [JsonPropertyName("fecha_inicial_envio")]
    public DateOnly? InitialSendDate { get; set; }

    [JsonPropertyName("conexion_sr")]
    public SrConnection Connection { get; set; } = new();

    [JsonPropertyName("cadencias_s")]
    public AgentCadences Cadences { get; set; } = new();

    /// <summary>
    /// Holds JSON properties with no matching member so they are written back when the config is
    /// serialized.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    [JsonIgnore]
    public bool IsAvailable { get; set; } = true;
    [JsonIgnore]
    public bool IsStale { get; set; }
    [JsonIgnore]
    public string AvailabilityDetail { get; set; } = "";

    /// <summary>
    /// The records are copied with an empty with expression, which gives the clone separate
    /// Connection and Cadences, so editing them leaves the source config unchanged. ExtensionData
    /// stays the same dictionary.
    /// </summary>
    internal AgentConfig Copy()
    {
        var copy = (AgentConfig)MemberwiseClone();
        copy.Connection = Connection with { };
        copy.Cadences = Cadences with { };
        return copy;
    }
}

public sealed record SrConnection
{
    [JsonPropertyName("modo")]
    public string Mode { get; set; } = "lista";

    [JsonPropertyName("servidor")]
    public string Server { get; set; } = ".";

    [JsonPropertyName("instancia")]
    public string Instance { get; set; } = "";

    [JsonPropertyName("base_datos")]
    public string Database { get; set; } = "";

    [JsonPropertyName("autenticacion")]
    public string Authentication { get; set; } = "windows";

    [JsonPropertyName("usuario_sql")]
    public string SqlUser { get; set; } = "";
}

public sealed record AgentCadences
{
    /// <summary>
    /// Each default cadence applies on its own when its key is absent from cadencias_s.
    /// </summary>
    [JsonPropertyName("mesas")]
    public int Tables { get; set; } = 15;

    [JsonPropertyName("cuentas")]
    public int Accounts { get; set; } = 30;

    [JsonPropertyName("turnos")]
    public int Shifts { get; set; } = 30;

    [JsonPropertyName("salud")]
    public int Health { get; set; } = 60;
}
