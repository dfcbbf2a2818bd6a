/*
 * Coordinates the device list. Models are loaded from the database and mirrored as
 * DeviceCardViewModel cards on the UI thread, and each device gets its own TCP listening port.
 * Device status comes from the cloud API on a timer and when the window is activated, while UDP
 * discovery replaces the network state with a LAN marker for devices seen locally. Print data
 * arriving on a port goes to the router with the current device list, may trigger a notification,
 * and then the file is deleted. InitializeAsync loads devices and starts the listeners, discovery
 * and the timer.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using BranoLin.Helpers;
using BranoLin.Models;
using BranoLin.Services;
using BranoLin.ViewModels.Base;

namespace BranoLin.ViewModels;

public class MainViewModel : ViewModelBase
{
    private readonly DatabaseService _db;
    private readonly CloudApiService _api;
    private readonly TcpServerManager _tcpMgr;
    private readonly UdpDiscoveryService _udp;
    private readonly PrintJobRouter _router;
    private readonly NotificationService _notify;
    private readonly AppLogService _log;
    private readonly DispatcherTimer _statusTimer;
    private bool _multiPrint;
    private bool _showMessage;

    public bool HasNoDevices => Devices.Count == 0;

    /// <summary>
    /// This model list is the source of truth; Devices holds one card per model, matched by Sn, and
    /// is changed only inside dispatcher calls.
    /// </summary>
    private readonly List<DeviceInfo> _deviceModels = [];

    public ObservableCollection<DeviceCardViewModel> Devices { get; } = [];

    public MainViewModel(
        DatabaseService db, CloudApiService api,
        TcpServerManager tcpMgr, UdpDiscoveryService udp,
        PrintJobRouter router, NotificationService notify,
        AppLogService log)
    {
        _db = db;
        _api = api;
        _tcpMgr = tcpMgr;
        _udp = udp;
        _router = router;
        _notify = notify;
        _log = log;

        // The first polling interval is 180 seconds; activating the window shortens it to 120
        // seconds, and minimizing stops polling.
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(180) };
        _statusTimer.Tick += async (_, _) => await RefreshDeviceStatusAsync();

        _tcpMgr.PrintDataReceived += OnPrintDataReceived;
        _udp.DevicesUpdated += OnLanDevicesUpdated;
    }

    public RelayCommand AddDeviceCommand    => new(OpenAddDevice);
    public RelayCommand OpenSettingsCommand => new(OpenSettings);
    public AsyncRelayCommand RefreshCommand  => new(RefreshDeviceStatusAsync);

    public async Task InitializeAsync()
    {
        _deviceModels.Clear();
        _deviceModels.AddRange(_db.GetDeviceList());
        RebuildDeviceCards();

        foreach (var dev in _deviceModels)
            _tcpMgr.StartPort(dev.TcpPort);

        var conf = _db.GetSysConf();
        _multiPrint = conf.MultiPrint;
        _showMessage = conf.ShowMessage;

        _udp.Start();
        await RefreshDeviceStatusAsync();
        _statusTimer.Start();
    }

    public async Task OnWindowActivated()
    {
        await RefreshDeviceStatusAsync();
        _statusTimer.Interval = TimeSpan.FromSeconds(120);
        _statusTimer.Start();
    }

    public void OnWindowMinimized() => _statusTimer.Stop();

    public void AddDevice(string sn, string devName)
    {
        if (_deviceModels.Any(d => d.Sn == sn)) return;
        // Ports count upward from 9100. With devices on 9100 and 9104, the next device gets 9105,
        // and gaps below the maximum are not reused.
        var port = _deviceModels.Count == 0 ? 9100 : _deviceModels.Max(d => d.TcpPort) + 1;
        var dev  = new DeviceInfo { Sn = sn, TcpPort = port, DevName = devName };
        _deviceModels.Add(dev);
        _db.AddDevice(sn, port, devName);
        // Invoke runs this block synchronously on the UI thread, which owns the bound collection.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Devices.Add(CreateCard(dev));
            OnPropertyChanged(nameof(HasNoDevices));
        });
        _tcpMgr.StartPort(port);
        // The status fetch is not awaited, so the new card fills in its type and status later
        // without blocking the caller.
        _ = RefreshDeviceStatusAsync();
    }

    public void RemoveDevice(string sn)
    {
        var dev = _deviceModels.FirstOrDefault(d => d.Sn == sn);
        if (dev == null) return;
        _tcpMgr.StopPort(dev.TcpPort);
        _db.RemoveDevice(sn);
        // Removing the model frees its port number for reuse only if it was the highest one.
        _deviceModels.Remove(dev);
        Application.Current.Dispatcher.Invoke(() =>
        {
            var card = Devices.FirstOrDefault(c => c.Sn == sn);
            if (card != null) Devices.Remove(card);
            OnPropertyChanged(nameof(HasNoDevices));
        });
    }

    public void UpdatePrinterDriver(string sn, string printerName)
    {
        var dev = _deviceModels.FirstOrDefault(d => d.Sn == sn);
        if (dev == null) return;
        dev.PrinterName = printerName;
        _db.UpdateDevicePrinterDriver(sn, printerName);
        Application.Current.Dispatcher.Invoke(() =>
        {
            var card = Devices.FirstOrDefault(c => c.Sn == sn);
            if (card != null) card.PrinterName = printerName;
        });
    }

    public void UpdateSystemSettings(bool multiPrint, bool showMessage)
    {
        _multiPrint = multiPrint;
        _showMessage = showMessage;
    }

    public async Task RefreshDeviceStatusAsync()
    {
        if (_deviceModels.Count == 0) return;
        // Loops over a snapshot because the list can change during the awaits between API calls.
        foreach (var dev in _deviceModels.ToList())
        {
            var (type, state, status) = await _api.GetPrinterStatusAsync(dev.Sn);
            dev.DeviceType   = type;
            dev.Status       = status;
            bool onLan;
            // Reads LocalDevices under a lock on the list itself, so the lookup does not overlap
            // other code that locks it.
            lock (_udp.LocalDevices)
                onLan = _udp.LocalDevices.Any(d => d.Sn == dev.Sn);
            // Presence on the LAN overrides the state reported by the cloud.
            dev.NetworkState = onLan ? "局域网" : state;
            Application.Current.Dispatcher.Invoke(() =>
                Devices.FirstOrDefault(c => c.Sn == dev.Sn)?.UpdateFromModel());
        }
    }

    private void OnLanDevicesUpdated()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var dev in _deviceModels)
            {
                bool onLan;
                lock (_udp.LocalDevices)
                    onLan = _udp.LocalDevices.Any(d => d.Sn == dev.Sn);

                // Clears the marker only if discovery set it, and leaves cloud states alone until
                // the next refresh.
                if (onLan)
                    dev.NetworkState = "局域网";
                else if (dev.NetworkState == "局域网")
                    dev.NetworkState = string.Empty;

                Devices.FirstOrDefault(c => c.Sn == dev.Sn)?.UpdateFromModel();
            }
        });
    }

    /// <summary>
    /// Logs the job, routes the file across the device list using the multi-print flag, optionally
    /// shows a notification, and deletes the file only after routing finishes.
    /// </summary>
    private async void OnPrintDataReceived(string filePath, int port)
    {
        _log.Info($"Print job received: port={port} file={filePath}");
        await _router.RouteAsync(filePath, port, _deviceModels, _multiPrint);
        if (_showMessage) Application.Current.Dispatcher.Invoke(_notify.ShowPrintNotification);
        FileHelper.SafeDelete(filePath);
    }

    private void RebuildDeviceCards()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            Devices.Clear();
            foreach (var d in _deviceModels)
                Devices.Add(CreateCard(d));
            OnPropertyChanged(nameof(HasNoDevices));
        });
    }

    /// <summary>
    /// New cards are filled from the model right away, so they show data before any status refresh.
    /// </summary>
    private static DeviceCardViewModel CreateCard(DeviceInfo dev)
    {
        var card = new DeviceCardViewModel(dev);
        card.UpdateFromModel();
        return card;
    }

    public Action? ShowAddDeviceDialog { get; set; }
    public Action? ShowSettingsDialog { get; set; }

    private void OpenAddDevice() => ShowAddDeviceDialog?.Invoke();
    private void OpenSettings() => ShowSettingsDialog?.Invoke();
}
