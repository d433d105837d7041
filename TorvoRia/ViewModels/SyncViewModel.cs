using CommunityToolkit.Mvvm.ComponentModel;
using TorvoRia.Core;

namespace TorvoRia.ViewModels;

/// <summary>Progreso de la sincronización por dominio y si la primera ya terminó.</summary>
public sealed partial class SyncViewModel : ObservableObject
{
    [ObservableProperty] private bool isSynchronizing;
    [ObservableProperty] private bool initialSyncCompleted;
    [ObservableProperty] private IReadOnlyList<DomainProgress> domains = [];
    [ObservableProperty] private string summary = "Todavía no hay información de la sincronización.";

    public void Apply(AgentState state)
    {
        // Una lectura vieja no hace girar el icono.
        IsSynchronizing = state.IsAvailable && !state.IsStale && state.IsSynchronizing;
        // Completion is shown as published, even when the state is stale.
        InitialSyncCompleted = state.InitialSyncCompleted;
        Domains = state.Domains
            .Select(domain => new DomainProgress { Name = UserFacingStatus.BatchDomain(domain.Name), Percent = Math.Clamp(domain.Percent, 0, 100) })
            .ToArray();
        // Unavailability wins first, then completion, then active syncing.
        Summary = !state.IsAvailable ? "El conector no está disponible."
            : state.InitialSyncCompleted ? "La primera sincronización está completa."
            : IsSynchronizing ? "Sincronizando por primera vez…"
            : "La primera sincronización todavía no termina.";
    }
}
