/*
 * Turns the agent's batch list into display rows that can be filtered by domain and status. Apply
 * rebuilds the full row set newest first, regenerates both filter lists, keeps earlier selections
 * that still exist and refilters. The selection hooks refilter on their own. The sync command
 * stays disabled until Apply reports that sending is allowed.
 */
using System.Diagnostics.CodeAnalysis;
using TorvoRia.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace TorvoRia.ViewModels;
public sealed partial class BatchesViewModel : ObservableObject
{
    /// <summary>
    /// ready backs CanSync and is changed only by Apply.
    /// </summary>
    readonly Func<Task<string>> send; bool ready;
    public bool IsSupportMode { get; }
    IReadOnlyList<BatchRow> all = [];
    [ObservableProperty] IReadOnlyList<BatchRow> batches = [];
    [ObservableProperty] IReadOnlyList<string> domainFilters = ["Todos"];
    [ObservableProperty] IReadOnlyList<string> statusFilters = ["Todos"];
    [ObservableProperty] string selectedDomain = "Todos"; [ObservableProperty] string selectedStatus = "Todos"; [ObservableProperty] string emptyMessage = "Todavía no hay información enviada.";
    public BatchesViewModel(Func<Task<string>> send, bool supportMode = false) { this.send = send; IsSupportMode = supportMode; }
    public void Apply(AgentState state, bool canSend)
    {
        var d = SelectedDomain; var s = SelectedStatus;
        // Ids longer than 12 characters are cut to their first 8, so a 20-character id shows 8
        // characters while a 12-character id is shown whole.
        all = state.Batches.OrderByDescending(row => row.Time)
            .Select(row => new BatchRow { Time = row.Time, Domain = UserFacingStatus.BatchDomain(row.Domain), Records = row.Records, Bytes = row.Bytes, Status = UserFacingStatus.BatchStatus(row.Status), Id = row.Id.Length > 12 ? row.Id[..8] : row.Id })
            .ToArray();
        DomainFilters = ["Todos", .. all.Select(r => r.Domain).Distinct(StringComparer.OrdinalIgnoreCase).Order()];
        StatusFilters = ["Todos", .. all.Select(r => r.Status).Distinct(StringComparer.OrdinalIgnoreCase).Order()];
        // Filter() runs explicitly because the change hooks fire only when a selection actually
        // changes, but the rows may have changed anyway.
        SelectedDomain = DomainFilters.Contains(d) ? d : "Todos"; SelectedStatus = StatusFilters.Contains(s) ? s : "Todos"; Filter();
        // Notify only on a real change, so the button does not re-query CanExecute on every
        // refresh.
        if (ready != canSend) { ready = canSend; SyncCommand.NotifyCanExecuteChanged(); }
    }
    partial void OnSelectedDomainChanged(string value) => Filter();
    partial void OnSelectedStatusChanged(string value) => Filter();
    void Filter()
    {
        Batches = all.Where(row => (string.IsNullOrEmpty(SelectedDomain) || SelectedDomain == "Todos" || string.Equals(row.Domain, SelectedDomain, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(SelectedStatus) || SelectedStatus == "Todos" || string.Equals(row.Status, SelectedStatus, StringComparison.OrdinalIgnoreCase))).ToArray();
        // The message tells apart "no data at all" from "all rows filtered out", and is blank when
        // rows are shown.
        EmptyMessage = Batches.Count > 0 ? "" : all.Count == 0 ? "Todavía no hay información enviada." : "No hay envíos que coincidan con los filtros elegidos.";
    }
    bool CanSync() => ready;
    /// <summary>
    /// The send result stays visible only until the next Apply or filter change rewrites
    /// EmptyMessage.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSync))] async Task Sync() => EmptyMessage = await send();
}
