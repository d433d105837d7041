/*
 * Keeps a newest-first list of event rows for display, refreshed from agent state through Apply. A
 * pause toggle freezes the shown list while later updates keep filling a hidden buffer, and
 * resuming shows the newest buffer at once.
 */
using System.Diagnostics.CodeAnalysis;
using TorvoRia.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace TorvoRia.ViewModels;
public sealed partial class EventsViewModel : ObservableObject
{
    readonly Action openLogs; bool paused;
    public bool IsSupportMode { get; }
    /// <summary>
    /// Holds the result of the latest Apply; Events copies it only while not paused.
    /// </summary>
    IReadOnlyList<EventRow> latest = [];
    [ObservableProperty] IReadOnlyList<EventRow> events = [];
    [ObservableProperty] string pauseText = "Pausar";
    [ObservableProperty] string emptyMessage = "Todavía no hay eventos.";
    public EventsViewModel(Action openLogs, bool supportMode = false) { this.openLogs = openLogs; IsSupportMode = supportMode; }
    public void Apply(AgentState state)
    {
        latest = state.Events.OrderByDescending(row => row.Time).Select(UserFacingStatus.Event).ToArray();
        if (!paused) ShowLatest();
    }
    void ShowLatest() { Events = latest; EmptyMessage = Events.Count == 0 ? "Todavía no hay eventos." : ""; }
    [RelayCommand] void TogglePause() { paused = !paused; PauseText = paused ? "Reanudar" : "Pausar"; if (!paused) ShowLatest(); }
    bool CanOpenLogs() => IsSupportMode;
    /// <summary>
    /// Checks the mode again here in addition to the CanExecute gate.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenLogs))] void OpenLogs() { if (IsSupportMode) openLogs(); }
}
