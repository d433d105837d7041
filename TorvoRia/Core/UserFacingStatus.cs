namespace TorvoRia.Core;

/// <summary>
/// El único lugar que convierte los valores crudos del agente en el español de la ventana.
/// Vocabulario crudo de estado-ui.json:
/// serviceStatus: ejecutando, sincronizando, iniciando, detenido, error;
/// cloudStatus: conectado, sin_conexion;
/// checks: name sql, nube, datos; status ok, revisar, pendiente;
/// batches: domain = dominio del colector; status pendiente, enviado, aplicado, rechazado;
/// events: level info, aviso, error.
/// </summary>
public static class UserFacingStatus
{
    public enum Evidence { Confirmed, NeedsAttention, Unknown }

    public static bool IsStopped(string serviceStatus) =>
        string.Equals(serviceStatus, "detenido", StringComparison.OrdinalIgnoreCase);

    /// <summary>Texto del conector para la barra y la página de control.</summary>
    public static string Service(AgentState state)
    {
        if (!state.IsAvailable) return "Conector no disponible";
        if (state.IsStale) return "Sin noticias del conector";
        return state.ServiceStatus.ToLowerInvariant() switch
        {
            "ejecutando" => "Conector activo",
            "sincronizando" => "Sincronizando",
            "iniciando" => "Iniciando el conector",
            "detenido" => "Conector detenido",
            "error" => "El conector requiere atención",
            _ => "Comprobando el conector"
        };
    }

    /// <summary>La conexión con SoftRestaurant, según la comprobación "sql" del agente.</summary>
    public static Evidence ConnectionEvidence(AgentState state) =>
        state.Checks.FirstOrDefault(check => check.Name == "sql") is { } sql ? CheckEvidence(sql.Status) : Evidence.Unknown;

    public static Evidence CheckEvidence(string status) => status.ToLowerInvariant() switch
    {
        "ok" => Evidence.Confirmed,
        "revisar" => Evidence.NeedsAttention,
        _ => Evidence.Unknown
    };

    public static string DeliveryStatus(AgentState state, bool demo)
    {
        if (demo) return "Demostración: no se envía nada";
        if (!state.IsAvailable || state.IsStale || IsStopped(state.ServiceStatus)) return "Sin confirmar";
        return state.CloudStatus.ToLowerInvariant() switch
        {
            "conectado" => "Conectado",
            "sin_conexion" => "Sin conexión con la nube",
            _ => "Sin confirmar"
        };
    }

    public static string BatchDomain(string domain) => domain switch
    {
        "cuentas" => "Cuentas",
        "turnos" => "Turnos",
        "mesas_snapshot" => "Mesas",
        "domicilio_abierto" => "Pedidos a domicilio",
        _ => domain
    };

    public static string BatchStatus(string status) => status.ToLowerInvariant() switch
    {
        "pendiente" => "Pendiente",
        "enviado" => "Enviado",
        "aplicado" => "Aplicado",
        "rechazado" => "Rechazado",
        _ => status
    };

    public static EventRow Event(EventRow row) => new()
    {
        Time = row.Time,
        Level = row.Level.ToLowerInvariant() switch
        {
            "info" => "Información",
            "aviso" => "Aviso",
            "error" => "Error",
            _ => row.Level
        },
        Message = row.Message
    };

    public static CheckRow SupportCheck(CheckRow row) => new()
    {
        Name = row.Name switch
        {
            "sql" => "Conexión con SoftRestaurant",
            "nube" => "Envío a la nube",
            "datos" => "Datos del día",
            _ => row.Name
        },
        Status = CheckEvidence(row.Status) switch
        {
            Evidence.Confirmed => "Correcto",
            Evidence.NeedsAttention => "Requiere revisión",
            _ => "Sin confirmar"
        },
        Detail = row.Detail
    };
}
