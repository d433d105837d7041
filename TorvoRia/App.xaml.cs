/*
 * Starts the WPF application by reading command-line switches and choosing a data root, either the
 * machine-wide application data folder or a lab folder named after the lab switch. It then builds
 * the shell view model over a local agent gateway for that root and shows the main window.
 * Unhandled dispatcher exceptions are appended to a log under that root's logs folder, shown as a
 * warning, and marked handled.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using TorvoRia.Core;
using TorvoRia.ViewModels;

namespace TorvoRia;

public partial class App : Application
{
    /// <summary>
    /// Stays empty until OnStartup sets it, and the exception handler uses the default root while
    /// it is empty.
    /// </summary>
    private string errorLogRoot = "";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnDispatcherUnhandledException;

        bool demo = e.Args.Contains("--demo", StringComparer.OrdinalIgnoreCase);
        bool support = e.Args.Contains("--soporte", StringComparer.OrdinalIgnoreCase);
        // Position of the lab switch, because the argument after it is read as the lab root.
        int labIndex = Array.FindIndex(e.Args, argument => argument.Equals("--laboratorio", StringComparison.OrdinalIgnoreCase));
        bool lab = labIndex >= 0;
        string localRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Weltelor", "LTE");

        if (lab)
        {
            // When the switch is the last argument, the path is empty and fails the
            // fully-qualified check below.
            string requestedRoot = labIndex < e.Args.Length - 1 ? e.Args[labIndex + 1] : "";
            // Rejects demo combined with lab, relative paths, paths starting with two backslashes,
            // and folders that do not exist.
            if (demo || !Path.IsPathFullyQualified(requestedRoot) || requestedRoot.StartsWith(@"\\", StringComparison.Ordinal) || !Directory.Exists(requestedRoot))
            {
                Shutdown(2);      // salir con error si el laboratorio no se pide de forma válida
                return;
            }
            localRoot = Path.GetFullPath(requestedRoot);
        }
        errorLogRoot = localRoot;

        var viewModel = new ShellViewModel(new LocalAgentGateway(localRoot), localRoot, demo, support, lab);
        var window = new MainWindow
        {
            DataContext = viewModel
        };

        MainWindow = window;
        window.Show();
    }

    private void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            string logDir = Path.Combine(errorLogRoot.Length > 0 ? errorLogRoot : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Weltelor", "LTE"), "logs");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "ventana-errores.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e.Exception}\n\n");
        }
        catch
        {
            // Sin escritura, el mensaje de la ventana basta; no se intenta nada más.
        }

        try
        {
            MessageBox.Show(
                "Algo salió mal en esta ventana y la acción no se completó. El error quedó registrado en los registros del agente. Puedes seguir usando la ventana.",
                "Agente de sincronización LTE",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch
        {
            // Sin ventana disponible, se intenta mantener viva la ventana principal.
        }

        // Marking the exception handled stops WPF from ending the process, so the window stays
        // usable.
        e.Handled = true;
    }
}
