/*
 * Starts the tray application. The uninstall cleanup and mockup rendering switches do their work
 * and exit. Otherwise a named mutex allows only one running instance. A second instance signals a
 * named event, which the first instance waits on through the thread pool; that callback brings the
 * settings window forward on the dispatcher. The first instance builds the settings store, worker
 * and window, adds a tray icon with open and exit items, and starts the worker. OnExit then
 * disposes each of these.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Lorvimex.PrintAgent;

public partial class App
{
    private const string MutexName = "LORVIMEX.PrintAgent.Singleton";
    private const string ShowEventName = @"Local\LORVIMEX.PrintAgent.ShowWindow";
    private AgentWorker? _worker;
    private NotifyIcon? _tray;
    private MainWindow? _window;
    private Mutex? _mutex;
    private EventWaitHandle? _showEvent;
    private RegisteredWaitHandle? _showRegistration;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        if (e.Args.Any(x => x.Equals("--uninstall-cleanup", StringComparison.OrdinalIgnoreCase)))
        {
            // The exit code is 0 when both the Run registry value and the log folder were removed
            // or absent, and 1 when either step threw.
            Shutdown(RunUninstallCleanup() ? 0 : 1);
            return;
        }

        int mockupArg = Array.FindIndex(e.Args, x => x.Equals("--render-mockups", StringComparison.OrdinalIgnoreCase));
        if (mockupArg >= 0)
        {
            // The argument after --render-mockups is the output folder. When the switch is the
            // last argument, a mockups folder beside the executable is used.
            PrinterEngine.RenderMockups(mockupArg + 1 < e.Args.Length ? e.Args[mockupArg + 1] : Path.Combine(AppContext.BaseDirectory, "mockups"));
            Shutdown();
            return;
        }

        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            AgentLog.Write("Erro não tratado na interface.", args.Exception);
            System.Windows.MessageBox.Show("O LORVIMEX Print Agent encontrou um erro. Consulte o arquivo agent.log em AppData Local\\Lorvimex\\PrintAgent.", "LORVIMEX Print Agent",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            // Marking the exception handled keeps the interface running after the message box
            // instead of ending the process.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => AgentLog.Write("Erro não tratado no processo.", args.ExceptionObject as Exception);
        // isFirstInstance is false when another process already created a mutex with this name.
        _mutex = new Mutex(true, MutexName, out bool isFirstInstance);
        if (!isFirstInstance)
        {
            try
            {
                using EventWaitHandle handle = EventWaitHandle.OpenExisting(ShowEventName);
                handle.Set();
            }
            catch (Exception ex)
            {
                AgentLog.Write("Não foi possível chamar a janela da instância existente.", ex);
            }
            Shutdown();
            return;
        }

        try
        {
            var store = new SettingsStore();
            _worker = new AgentWorker(store);
            _window = new MainWindow(store, _worker);
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            // With AutoReset and executeOnlyOnce set to false, each Set from a later instance
            // triggers one ShowWindow. The callback runs on a pool thread, so it goes through
            // Dispatcher.BeginInvoke.
            _showRegistration = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) => Dispatcher.BeginInvoke(ShowWindow), null, Timeout.Infinite, false);
            _tray = new NotifyIcon
            {
                Text = "LORVIMEX Print Agent · clique duas vezes para abrir",
                Visible = true,
                Icon = Environment.ProcessPath is { } path ? Icon.ExtractAssociatedIcon(path) : null
            };
            _tray.DoubleClick += (_, _) => ShowWindow();
            var menu = new ContextMenuStrip();
            menu.Items.Add("Abrir configurações", null, (_, _) => ShowWindow());
            menu.Items.Add("Sair", null, (_, _) => Shutdown());
            _tray.ContextMenuStrip = menu;
            _worker.Start();
            AgentLog.Write("Agente iniciado.");
            // With --startup the window stays hidden and only a balloon tip is shown for 3.5
            // seconds. Any other launch opens the window.
            if (e.Args.Any(x => x.Equals("--startup", StringComparison.OrdinalIgnoreCase)))
                _tray.ShowBalloonTip(3500, "LORVIMEX Print Agent", "Executando em segundo plano. Clique no ícone da bandeja para configurar as impressoras.", ToolTipIcon.Info);
            else ShowWindow();
        }
        catch (Exception ex)
        {
            AgentLog.Write("Falha ao iniciar o agente.", ex);
            System.Windows.MessageBox.Show("Não foi possível abrir o LORVIMEX Print Agent. Consulte AppData Local\\Lorvimex\\PrintAgent\\agent.log.", "LORVIMEX Print Agent",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private void ShowWindow()
    {
        if (_window is null) return;
        _window.ShowInTaskbar = true;
        _window.Show();
        _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
        // Setting Topmost on and then off raises the window above the others without leaving it
        // pinned on top.
        _window.Topmost = true;
        _window.Topmost = false;
        _window.Focus();
    }

    private static bool RunUninstallCleanup()
    {
        bool ok = true;
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            // Passing false means an absent value is not treated as an error.
            key?.DeleteValue("LORVIMEX Print Agent", false);
        }
        catch { ok = false; }
        try
        {
            string folder = AgentLog.FolderPath;
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
        catch { ok = false; }
        return ok;
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        _worker?.Dispose();
        _showRegistration?.Unregister(null);
        _showEvent?.Dispose();
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
