/*
 * Turns agent state into the verification screen: a support-only check list, a user-facing
 * connection message and a support-only detail line, all recomputed on each Apply. Apply also
 * records whether sending is allowed and signals a can-execute change only when that flag flips.
 * Test replaces the message with the string returned by the injected send delegate.
 */
using System.Diagnostics.CodeAnalysis;
using TorvoRia.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace TorvoRia.ViewModels;
public sealed partial class VerificationViewModel : ObservableObject
{
    /// <summary>
    /// ready mirrors the last canSend given to Apply and starts false, so Test stays disabled until
    /// Apply reports it can send.
    /// </summary>
    readonly Func<Task<string>> send; bool ready;
    public bool IsSupportMode { get; }
    [ObservableProperty] IReadOnlyList<CheckRow> checks = [];
    [ObservableProperty] string lastResult = "Todavía no hay una verificación disponible.";
    [ObservableProperty] string technicalDetails = "";
    public VerificationViewModel(Func<Task<string>> send, bool supportMode = false) { this.send = send; IsSupportMode = supportMode; }
    public void Apply(AgentState state, bool canSend)
    {
        Checks = IsSupportMode && state.IsAvailable ? state.Checks.Select(UserFacingStatus.SupportCheck).ToArray() : [];
        LastResult = ConnectionResult(state);
        TechnicalDetails = !IsSupportMode ? "" : !state.IsAvailable ? "El servicio no publicó un estado legible." : state.IsStale ? "Se conserva la última lectura. Su resultado puede haber cambiado." : "Consulta los registros locales de soporte para conocer el detalle de la comprobación.";
        if (ready != canSend) { ready = canSend; TestCommand.NotifyCanExecuteChanged(); }
    }
    /// <summary>
    /// Picks the message in order of precedence: an unavailable or stopped service first, then
    /// stale data, then connection evidence. A confirmed connection still mentions pending review
    /// when any check needs attention.
    /// </summary>
    static string ConnectionResult(AgentState state)
    {
        if (!state.IsAvailable || UserFacingStatus.IsStopped(state.ServiceStatus)) return "El conector no está disponible. Pide a soporte que revise esta computadora.";
        if (state.IsStale) return "No se pudo actualizar la revisión. Intenta de nuevo cuando el conector esté disponible.";
        var evidence = UserFacingStatus.ConnectionEvidence(state);
        if (evidence == UserFacingStatus.Evidence.NeedsAttention) return "Hace falta revisar la conexión con SoftRestaurant. Intenta comprobarla de nuevo o pide ayuda a soporte.";
        if (evidence == UserFacingStatus.Evidence.Unknown) return "Aún no se ha confirmado la conexión con SoftRestaurant. Selecciona Comprobar conexión.";
        return state.Checks.Any(row => UserFacingStatus.CheckEvidence(row.Status) == UserFacingStatus.Evidence.NeedsAttention)
            ? "La conexión con SoftRestaurant se confirmó. Hay datos que todavía requieren revisión."
            : "La última revisión confirmó la conexión con SoftRestaurant.";
    }
    bool CanTest() => ready;
    /// <summary>
    /// The next Apply overwrites this result with the state-derived message.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTest))] async Task Test() => LastResult = await send();
}
