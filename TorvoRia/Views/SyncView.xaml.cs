using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TorvoRia.ViewModels;

namespace TorvoRia.Views;

/// <summary>
/// Anima el icono de sincronización mientras hay un cruce en curso.
/// El giro sólo corre con animaciones activas y no en alto contraste: en modo de
/// movimiento reducido se muestra el icono fijo del estado.
/// </summary>
public partial class SyncView : UserControl
{
    private SyncViewModel? vm;

    public SyncView()
    {
        InitializeComponent();
        // The old ViewModel is detached first. Attach takes the new one only when none is held.
        DataContextChanged += (_, _) => { Detach(); Attach(); UpdateSpin(); };
        Loaded += (_, _) => { Attach(); UpdateSpin(); };
        Unloaded += (_, _) => { Detach(); StopSpin(); };
    }

    private void Attach()
    {
        // The guard keeps Loaded after DataContextChanged from subscribing twice.
        if (vm is not null || DataContext is not SyncViewModel fresh) return;
        vm = fresh;
        vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void Detach()
    {
        if (vm is null) return;
        vm.PropertyChanged -= OnVmPropertyChanged;
        vm = null;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SyncViewModel.IsSynchronizing))
        {
            UpdateSpin();
        }
    }

    private void UpdateSpin()
    {
        // Before load nothing starts. Loaded calls this again.
        if (!IsLoaded) return;
        // Stopping first keeps repeated calls from stacking animations.
        StopSpin();
        if (vm is null || !vm.IsSynchronizing || !SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast) return;
        // One full turn every 1.1 s, repeated until stopped.
        var spin = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(1100)))
        {
            RepeatBehavior = RepeatBehavior.Forever,
        };
        SyncIconRotation.BeginAnimation(RotateTransform.AngleProperty, spin);
    }

    private void StopSpin()
    {
        SyncIconRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        // With the animation removed, the icon returns upright.
        SyncIconRotation.Angle = 0;
    }
}
