using System.Windows;
using System.Windows.Controls;
using TorvoRia.ViewModels;

namespace TorvoRia.Views;

public partial class SettingsView : UserControl
{
    private SettingsViewModel? activeViewModel;

    public SettingsView()
    {
        InitializeComponent();
        // Bound on load, and rebound on DataContext changes only while loaded.
        Loaded += (_, _) => BindPassword(DataContext as SettingsViewModel);
        DataContextChanged += (_, e) => { if (IsLoaded) BindPassword(e.NewValue as SettingsViewModel); };
        // Unsubscribing on unload stops the ViewModel's event from holding this view.
        Unloaded += (_, _) => { ClearPassword(); BindPassword(null); };
    }

    // Suscribe la orden de limpieza de la contraseña SQL; sólo una vez por ViewModel para no
    // acumular manejadores.
    private void BindPassword(SettingsViewModel? vm)
    {
        if (ReferenceEquals(activeViewModel, vm)) return;
        if (activeViewModel is not null) activeViewModel.PasswordCleared -= ClearPassword;
        activeViewModel = vm;
        if (activeViewModel is not null) activeViewModel.PasswordCleared += ClearPassword;
    }

    private void ClearPassword() => SqlPassword.Clear();

    // PasswordBox no es vinculable por estándar: la contraseña se pasa en memoria al
    // ViewModel.
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Sent on every keystroke, so the ViewModel always has the current value.
        if (sender is PasswordBox box && DataContext is SettingsViewModel vm)
            vm.ReceivePassword(box.SecurePassword);
    }
}
