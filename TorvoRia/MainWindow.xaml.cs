/*
 * Drives the main window's presentation-only motion: a fade-in on load, a breathing pulse on the
 * service dot, and a fade-and-rise of the page content on each navigation change. All three are
 * skipped when client-area animation is off or high contrast is on. The pulse also stops while the
 * window is minimized or the ShellViewModel reports CanPulse false. Loaded starts the view model,
 * content rendering wires the pulse to its motion-state changes, and closing unhooks and disposes
 * it.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TorvoRia.ViewModels;

namespace TorvoRia;

/// <summary>Code-behind owns presentation-only animation and platform lifecycle hooks.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by the fade and the rise so both parts of a page transition finish together.
    /// </summary>
    private static readonly Duration TransitionDuration = new(TimeSpan.FromMilliseconds(210));
    /// <summary>
    /// Set once a page transition has played; OnContentRendered reads it to decide whether to force
    /// the content opaque.
    /// </summary>
    private bool animated;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += Start;
        Closed += (_, _) => (DataContext as ShellViewModel)?.Dispose();
        // Stores whether the window is narrower than 900 pixels as a bool in the sidebar's Tag,
        // recomputed on every resize.
        SizeChanged += (_, _) => Sidebar.Tag = ActualWidth < 900;
        StateChanged += (_, _) => UpdatePulse();
        NavigationList.SelectionChanged += (_, _) => AnimatePage();
    }

    private void Start(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ShellViewModel vm) return;
        if (SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast)
            BeginAnimation(OpacityProperty, new DoubleAnimation(0.82, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        vm.Start();
        UpdatePulse();
        // The static subscription is removed in the Closed handler below, along with the
        // motion-state handler added in OnContentRendered.
        SystemParameters.StaticPropertyChanged += AccessibleMotionChanged;
        Closed += (_, _) =>
        {
            vm.MotionStateChanged -= UpdatePulse;
            SystemParameters.StaticPropertyChanged -= AccessibleMotionChanged;
        };
    }


    private void AccessibleMotionChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the two settings that gate motion re-check the pulse, and the check is queued on
        // the window's dispatcher rather than run inside the static event.
        if (e.PropertyName is nameof(SystemParameters.ClientAreaAnimation) or nameof(SystemParameters.HighContrast))
            Dispatcher.InvokeAsync(UpdatePulse);
    }

    private void UpdatePulse()
    {
        // The pulse is a slow opacity breath on a primitive dot rather than an
        // expanding halo, so no static visual artifact should remain when motion
        // is unavailable, animation resources are rebuilt, or the window is hidden.
        ServiceDot.BeginAnimation(OpacityProperty, null);
        ServiceDot.Opacity = 1;
        // When every gate passes, opacity swings from 1 to 0.48 over one second and back, a
        // two-second cycle repeated forever.
        if (WindowState != WindowState.Minimized &&
            DataContext is ShellViewModel { CanPulse: true } &&
            SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast)
            ServiceDot.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.48, TimeSpan.FromSeconds(1)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>Plays the page-intro animation: the content control fades in and
    /// rises from a subtle downward offset to its natural position.</summary>
    private void AnimatePage()
    {
        if (!IsLoaded || !SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast) return;
        animated = true;
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        PageContent.BeginAnimation(OpacityProperty, new DoubleAnimation(0.72, 1, TransitionDuration) { EasingFunction = easing });
        PageTranslation.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(4, 0, TransitionDuration) { EasingFunction = easing });
    }

    private void OnOwnerAccess(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ShellViewModel vm) return;
        new Views.OwnerAccessWindow(vm.IsDemo, vm.IsSupportMode, vm.AccessGateway) { Owner = this }.ShowDialog();
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        if (DataContext is ShellViewModel vm)
        {
            // Removing before adding keeps a single subscription even if content renders more than
            // once.
            vm.MotionStateChanged -= UpdatePulse;
            vm.MotionStateChanged += UpdatePulse;
        }
        // If no page transition has run yet, the content is forced fully opaque.
        if (!animated) PageContent.Opacity = 1;
    }
}
