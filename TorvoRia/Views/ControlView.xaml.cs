/*
 * Animates the control page's synchronisation spinner and its three counters in response to
 * ControlViewModel property changes. The view attaches to the view model on load or data-context
 * change and detaches on unload. A new count clears that label's Text binding, then a 30 ms timer
 * eases the displayed number toward the target and puts the cached binding back. Unloading stops
 * the spinner and any running timers, and it restores interrupted bindings.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TorvoRia.ViewModels;

namespace TorvoRia.Views;

/// <summary>Control page: synchronisation spinner and sent/applied/pending counters.
/// Each new count clears the label's binding, ticks the displayed value to the new
/// count on a DispatcherTimer, then restores the original binding.</summary>
public partial class ControlView : UserControl
{
    private ControlViewModel? vm;
    /// <summary>
    /// Last value each counter was given, seeded on attach; the next animation starts from here.
    /// </summary>
    private readonly Dictionary<TextBlock, int> displayed = new();
    /// <summary>
    /// At most one running tick timer per label.
    /// </summary>
    private readonly Dictionary<TextBlock, DispatcherTimer> timers = new();
    /// <summary>
    /// Each binding is cached the first time it is cleared, because during a tick GetBinding
    /// returns null and the binding must still be restorable.
    /// </summary>
    private readonly Dictionary<TextBlock, Binding> originalBindings = new();

    public ControlView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Attach returns early if DataContextChanged already attached, so both paths can call it.
        Loaded += (_, _) => { Attach(); UpdateSpinner(); };
        Unloaded += (_, _) => { Detach(); StopSpinner(); StopTimers(); };
    }

    private static bool MotionAllowed => SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        Detach();
        Attach();
        UpdateSpinner();
    }

    private void Attach()
    {
        // A view model is attached only once; Detach must clear vm before another context can
        // attach.
        if (vm is not null || DataContext is not ControlViewModel control) return;
        vm = control;
        vm.PropertyChanged += OnVmPropertyChanged;
        // Seed the displayed values from the view model so the first change
        // animates from the current count.
        displayed[SentCountText] = vm.SentCount;
        displayed[AppliedCountText] = vm.AppliedCount;
        displayed[PendingCountText] = vm.PendingCount;
    }

    private void Detach()
    {
        if (vm is null) return;
        vm.PropertyChanged -= OnVmPropertyChanged;
        vm = null;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (vm is null) return;
        switch (e.PropertyName)
        {
            case nameof(ControlViewModel.IsSynchronizing):
                UpdateSpinner();
                break;
            case nameof(ControlViewModel.SentCount):
                AnimateCounter(SentCountText, vm.SentCount);
                break;
            case nameof(ControlViewModel.AppliedCount):
                AnimateCounter(AppliedCountText, vm.AppliedCount);
                break;
            case nameof(ControlViewModel.PendingCount):
                AnimateCounter(PendingCountText, vm.PendingCount);
                break;
        }
    }
    /// <summary>Starts or stops the native spinner Path's infinite rotation
    /// from ControlViewModel.IsSynchronizing; suppresses the spin entirely
    /// under reduced-motion or high-contrast rather than rotating anyway.</summary>
    private void UpdateSpinner()
    {
        if (!IsLoaded) return;
        // Clearing the animation and zeroing the angle leaves the spinner upright whenever it
        // stops or motion is disallowed.
        SyncSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        SyncSpinnerRotation.Angle = 0;
        if (vm is not { IsSynchronizing: true } || !MotionAllowed) return;
        // One full turn every 900 ms, repeated until the next update clears it.
        SyncSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(900))) { RepeatBehavior = RepeatBehavior.Forever });
    }

    private void StopSpinner()
    {
        SyncSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        SyncSpinnerRotation.Angle = 0;
    }

    private void AnimateCounter(TextBlock target, int newValue)
    {
        // A label with no recorded value starts from its new value, so it is not animated.
        if (!displayed.TryGetValue(target, out var oldValue)) oldValue = newValue;
        // Recorded before the early exits, so later changes animate from the latest count even
        // when this one was not animated.
        displayed[target] = newValue;
        if (oldValue == newValue || !MotionAllowed || !IsLoaded) return;
        // Stop any in-flight tick for this label first; a new value interrupts.
        if (timers.TryGetValue(target, out var previous)) { previous.Stop(); timers.Remove(target); }
        if (!originalBindings.TryGetValue(target, out var binding))
        {
            var existing = BindingOperations.GetBinding(target, TextBlock.TextProperty);
            // A label without a binding keeps its text and is not animated.
            if (existing is null) return;
            binding = existing;
            originalBindings[target] = binding;
        }
        // Once the binding is cleared, the timer can write Text directly, while the opacity rises
        // from 0.45 to 1 over 220 ms alongside.
        BindingOperations.ClearBinding(target, TextBlock.TextProperty);
        target.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.45, 1, new Duration(TimeSpan.FromMilliseconds(220))));
        var started = DateTime.UtcNow;
        var duration = TimeSpan.FromMilliseconds(450);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        timers[target] = timer;
        timer.Tick += (_, _) =>
        {
            // Progress is elapsed time over 450 ms, capped at 1, then passed through a cubic
            // ease-out. For 10 to 20 at 225 ms, progress is 0.5, eased is 0.875, and the label
            // shows 19 (18.75 rounded).
            var progress = Math.Min(1, (DateTime.UtcNow - started) / duration);
            var eased = 1 - Math.Pow(1 - progress, 3);
            var displayedValue = (int)Math.Round(oldValue + (newValue - oldValue) * eased);
            target.Text = displayedValue.ToString("N0");
            // On the final tick the exact new value is shown, the timer is dropped, and the
            // original binding comes back.
            if (progress >= 1)
            {
                timer.Stop();
                timers.Remove(target);
                RestoreBinding(target);
            }
        };
        timer.Start();
    }

    private void RestoreBinding(TextBlock block)
    {
        // A label that is already bound again is left alone.
        if (BindingOperations.GetBinding(block, TextBlock.TextProperty) is not null) return;
        if (originalBindings.TryGetValue(block, out var binding))
        {
            BindingOperations.SetBinding(block, TextBlock.TextProperty, binding);
            // UpdateTarget pulls the view model's current value at once, so the label does not
            // keep the last ticked text.
            BindingOperations.GetBindingExpression(block, TextBlock.TextProperty)?.UpdateTarget();
        }
    }

    private void StopTimers()
    {
        foreach (var timer in timers.Values) timer.Stop();
        // Restores bindings for labels whose ticks were cut short.
        foreach (var block in timers.Keys) RestoreBinding(block);
        timers.Clear();
    }
}
