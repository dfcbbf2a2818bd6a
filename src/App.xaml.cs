using System.Windows;
using BranoLin.Services;
using BranoLin.ViewModels;
using BranoLin.Views;
using Hardcodet.Wpf.TaskbarNotification;

namespace BranoLin;

/// <summary>
/// Composition root: creates the services, the tray icon and the main window, and releases them on
/// exit.
/// </summary>
public partial class App : Application
{
    private AppLogService? _log;
    private DatabaseService? _db;
    private TcpServerManager? _tcpMgr;
    private UdpDiscoveryService? _udp;
    private TaskbarIcon? _trayIcon;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _log = new AppLogService();
        _db = new DatabaseService();
        var api = new CloudApiService(_db, _log);
        _tcpMgr = new TcpServerManager(_log);
        _udp = new UdpDiscoveryService(_log);
        var router = new PrintJobRouter(api, new LocalTcpPrintService(_log), _udp, _log);
        var notify = new NotificationService();
        var autoStart = new AutoStartService();
        var vm = new MainViewModel(_db, api, _tcpMgr, _udp, router, notify, _log);
        var window = new MainWindow(vm, api, new PrinterPortService(_log));

        _trayIcon = new TaskbarIcon { Icon = System.Drawing.SystemIcons.Application, ToolTipText = "BranoLin" };
        _trayIcon.TrayMouseDoubleClick += (_, _) =>
        {
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();
        };
        _trayIcon.ForceCreate(false);
        notify.SetTrayIcon(_trayIcon);

        vm.ShowAddDeviceDialog = () => new AddDeviceWindow(api, vm) { Owner = window }.ShowDialog();
        vm.ShowSettingsDialog = () =>
        {
            var settings = new SystemSettingsViewModel(_db, autoStart);
            settings.SettingsChanged += () => vm.UpdateSystemSettings(settings.MultiPrint, settings.ShowMessage);
            settings.Load();
            new SettingsWindow(settings) { Owner = window }.ShowDialog();
        };

        MainWindow = window;
        window.Show();
        await vm.InitializeAsync();
        // Joined after the start so the first refresh keeps the start's three-minute interval.
        window.Activated += async (_, _) => await vm.OnWindowActivated();
        window.StateChanged += (_, _) =>
        {
            if (window.WindowState == WindowState.Minimized) vm.OnWindowMinimized();
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _trayIcon?.Dispose();
        _tcpMgr?.Dispose();
        _udp?.Dispose();
        _db?.Dispose();
        _log?.Flush();
        base.OnExit(e);
    }
}
