/*
 * Links this computer to an account through a local agent gateway. OnAccept or OnLinkBranch sends
 * a request, and StartPolling then runs one loop that reads the agent state every 1.5 seconds.
 * ApplyActivation turns each report into form changes: it shows a branch list, switches the button
 * to closing on success, or re-enables the form on error. The flags waiting and finished decide
 * what the buttons do, and SetWaiting stamps each request so older reports are ignored. In demo
 * mode or without a gateway nothing is sent, and closing the window cancels polling.
 */
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TorvoRia.Core;

namespace TorvoRia.Views;

public partial class OwnerAccessWindow : Window
{
    private readonly bool demo;
    private readonly LocalAgentGateway? gateway;
    /// <summary>
    /// Created once by StartPolling; while it is non-null, later requests reuse the running loop.
    /// </summary>
    private CancellationTokenSource? polling;
    /// <summary>
    /// True from SetWaiting until a resolving report, the 90-second timeout or a send failure; it
    /// blocks Accept and branch linking.
    /// </summary>
    private bool waiting;
    /// <summary>
    /// Set by an "ok" report, so the next Accept click closes the window.
    /// </summary>
    private bool finished;
    /// <summary>
    /// Reports whose ActualizadoEn is earlier than this value are skipped by ApplyActivation.
    /// </summary>
    private DateTimeOffset requestStamp = DateTimeOffset.MinValue;
    private DateTimeOffset waitingSince = DateTimeOffset.MinValue;
    /// <summary>
    /// Branch ids currently listed, joined with "|", so ShowBranches can tell when the list
    /// changed.
    /// </summary>
    private string shownBranchesKey = "";

    public OwnerAccessWindow(bool demo) : this(demo, false, null)
    {
    }

    public OwnerAccessWindow(bool demo, bool supportMode) : this(demo, supportMode, null)
    {
    }

    public OwnerAccessWindow(bool demo, bool supportMode, LocalAgentGateway? gateway)
    {
        this.demo = demo;
        this.gateway = gateway;
        InitializeComponent();
        DeviceInfoTab.Visibility = supportMode ? Visibility.Visible : Visibility.Collapsed;
        Password.IsEnabled = !demo;
        Email.IsEnabled = !demo;
        EnvironmentInfo.Text = $"Equipo: {Environment.MachineName}\nAgente: 3.0.0\nWindows: {Environment.OSVersion.Version}";
        AccessMessage.Text = demo ? "Demostración: esta ventana no envía credenciales."
            : gateway is null ? "La vinculación estará disponible cuando el servicio LTE esté conectado."
            : "Escribe el correo y la contraseña de tu cuenta LTE para vincular este equipo.";
        Loaded += (_, _) =>
        {
            Email.Focus();
            // With animations off or in high contrast, the fade-in is skipped and the window stays
            // fully opaque.
            if (!SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast) return;
            Opacity = 0;
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        };
        // Closing stops the polling loop and wipes the password box.
        Closed += (_, _) => { polling?.Cancel(); Password.Clear(); };
    }

    private async void OnAccept(object sender, RoutedEventArgs e)
    {
        // After success the button reads "Cerrar", so this click only closes.
        if (finished)
        {
            Close();
            return;
        }
        if (demo || gateway is null)
        {
            Password.Clear();
            if (demo) Close();
            return;
        }
        // Repeated clicks while a request is pending are ignored.
        if (waiting) return;

        var email = Email.Text.Trim();
        if (!MailAddress.TryCreate(email, out _)) { AccessMessage.Text = "Escribe el correo de tu cuenta LTE."; Email.Focus(); return; }
        // The length of SecurePassword is checked, so the plain text is read only once both fields
        // are valid.
        if (Password.SecurePassword.Length == 0) { AccessMessage.Text = "Escribe la contraseña de tu cuenta LTE."; Password.Focus(); return; }

        // The box is cleared before the await, and the local copy is blanked once the call ends or
        // fails.
        var password = Password.Password;
        Password.Clear();
        SetWaiting("Vinculando tu cuenta…");
        try
        {
            await gateway.RequestActivationAsync(email, password, CancellationToken.None);
            password = "";
            // The request only delivers the credentials; the outcome arrives through polling.
            StartPolling();
        }
        catch (Exception)
        {
            password = "";
            waiting = false;
            SetFormEnabled();
            AccessMessage.Text = "No se pudo entregar la solicitud al servicio. Revisa que el servicio LTE esté iniciado.";
        }
    }

    private void OnLinkBranch(object sender, RoutedEventArgs e)
    {
        if (gateway is null || waiting) return;
        // The Tag holds the branch id that ShowBranches stored; a missing or empty id is rejected.
        if (BranchList.SelectedItem is not ListBoxItem { Tag: string id } || id.Length == 0)
        {
            AccessMessage.Text = "Elige una sucursal de la lista.";
            return;
        }
        // The task is not awaited; LinkBranchAsync catches its own failures.
        _ = LinkBranchAsync(id);
    }

    private async Task LinkBranchAsync(string branchId)
    {
        SetWaiting("Vinculando la sucursal elegida…");
        try
        {
            // OnLinkBranch has already returned when gateway is null.
            await gateway!.RequestActivationBranchAsync(branchId, CancellationToken.None);
            StartPolling();
        }
        catch (Exception)
        {
            waiting = false;
            SetFormEnabled();
            AccessMessage.Text = "No se pudo entregar la elección al servicio. Inténtalo de nuevo.";
        }
    }

    private void StartPolling()
    {
        if (polling is not null) return;
        polling = new CancellationTokenSource();
        _ = PollAsync(polling.Token);
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                AgentState? state = null;
                // Read failures other than cancellation are swallowed, and the loop retries on the
                // next tick.
                try { state = await gateway!.ReadStateAsync(cancellationToken); }
                catch (OperationCanceledException) { return; }
                catch (Exception) { }
                if (state is not null) ApplyActivation(state.Activacion);

                // If no resolving report arrives within 90 seconds of SetWaiting, the form is
                // re-enabled. For example, waiting began at 10:00:00 and a tick at 10:01:31
                // exceeds the limit.
                if (waiting && DateTimeOffset.UtcNow - waitingSince > TimeSpan.FromSeconds(90))
                {
                    waiting = false;
                    SetFormEnabled();
                    AccessMessage.Text = "El servicio no respondió. Revisa que el servicio LTE esté iniciado e inténtalo de nuevo.";
                }
                // Cancellation makes the delay throw, and the outer catch ends the loop quietly.
                await Task.Delay(1500, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ApplyActivation(ActivationState? activation)
    {
        if (activation is null) return;
        // Ignora informes anteriores a esta solicitud (evita falsos éxitos del intento previo).
        if (activation.ActualizadoEn is { } stamp && stamp < requestStamp) return;

        // An unknown state changes nothing and leaves waiting set, so the timeout can still fire.
        switch (activation.Estado)
        {
            // Only the branch link button stays usable while a branch is being chosen.
            case "elige_sucursal":
                waiting = false;
                Email.IsEnabled = false;
                Password.IsEnabled = false;
                AcceptButton.IsEnabled = false;
                ShowBranches(activation);
                AccessMessage.Text = activation.Mensaje.Length > 0 ? activation.Mensaje : "Elige la sucursal de este equipo.";
                break;
            case "ok":
                waiting = false;
                finished = true;
                BranchPanel.Visibility = Visibility.Collapsed;
                Email.IsEnabled = false;
                Password.IsEnabled = false;
                AcceptButton.Content = "Cerrar";
                AcceptButton.IsEnabled = true;
                // The branch name is appended only when it is non-empty.
                AccessMessage.Text = activation.SucursalNombre is { Length: > 0 } nombre
                    ? activation.Mensaje + " Sucursal: " + nombre + "."
                    : activation.Mensaje;
                break;
            case "error" or "expirada":
                waiting = false;
                SetFormEnabled();
                if (activation.Estado == "expirada") BranchPanel.Visibility = Visibility.Collapsed;
                if (activation.Mensaje.Length > 0) AccessMessage.Text = activation.Mensaje;
                break;
        }
    }

    private void ShowBranches(ActivationState activation)
    {
        // Reconstruye la lista sólo si cambia (evita repoblar en cada sondeo).
        var key = string.Join("|", activation.Sucursales.Select(branch => branch.Id));
        // If the ids are "a" and "b" on two polls in a row, the key is "a|b" both times and the
        // user's selection survives.
        if (key != shownBranchesKey)
        {
            shownBranchesKey = key;
            BranchList.Items.Clear();
            foreach (var branch in activation.Sucursales)
            {
                var label = branch.EsMatriz ? branch.Nombre + " · Matriz" : branch.Nombre;
                BranchList.Items.Add(new ListBoxItem { Content = label, Tag = branch.Id });
            }
            // The first branch is preselected, so Link works without a click on the list.
            if (BranchList.Items.Count > 0) BranchList.SelectedIndex = 0;
        }
        BranchPanel.Visibility = Visibility.Visible;
        LinkBranchButton.IsEnabled = true;
    }

    private void SetWaiting(string message)
    {
        waiting = true;
        // waitingSince drives the timeout, and requestStamp filters out reports from earlier
        // attempts.
        waitingSince = DateTimeOffset.UtcNow;
        requestStamp = DateTimeOffset.UtcNow;
        Email.IsEnabled = false;
        Password.IsEnabled = false;
        AcceptButton.IsEnabled = false;
        LinkBranchButton.IsEnabled = false;
        AccessMessage.Text = message;
    }

    private void SetFormEnabled()
    {
        Email.IsEnabled = true;
        Password.IsEnabled = true;
        AcceptButton.IsEnabled = true;
        // The link button is enabled only while the branch panel is visible.
        LinkBranchButton.IsEnabled = BranchPanel.Visibility == Visibility.Visible;
    }

    private void ShowAccountHelp(object sender, RoutedEventArgs e)
    {
        AccessMessage.Text = "El registro y la recuperación se realizan en la web de LTE cuando esté habilitada.";
    }

    private void OnExitAccess(object sender, RoutedEventArgs e) => Close();
}
