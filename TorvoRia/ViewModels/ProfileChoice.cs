namespace TorvoRia.ViewModels;

/// <summary>Opción de perfil con su clave y su etiqueta.</summary>
public sealed record ProfileChoice(string ClaveId, string Label);
