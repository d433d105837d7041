namespace TorvoRia.ViewModels;

/// <summary>
/// Eine auf dem Host gefundene SQL-Datenbank, die als Kandidat für neue Datenkanäle
/// angeboten wird.
/// </summary>
public sealed record DatabaseOption(string Server, string Instance, string Database, string? FriendlyLabel = null)
{
    /// <summary>
    /// A non-null label wins; a blank instance omits the backslash, giving "srv · Db".
    /// </summary>
    public string Display => FriendlyLabel ?? $"{Server}{(string.IsNullOrWhiteSpace(Instance) ? "" : "\\" + Instance)} · {Database}";
}
