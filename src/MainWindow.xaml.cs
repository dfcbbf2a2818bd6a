using System.Drawing.Printing;
using System.Windows;
using BranoLin.Services;
using BranoLin.ViewModels;

namespace BranoLin;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly CloudApiService _api;
    private readonly PrinterPortService _ports;

    public MainWindow(MainViewModel vm, CloudApiService api, PrinterPortService ports)
    {
        _vm = vm;
        _api = api;
        _ports = ports;
        InitializeComponent();
        DataContext = vm;
    }

    /// <summary>
    /// Read once when the window is created.
    /// </summary>
    public List<string> InstalledPrinters { get; } = PrinterSettings.InstalledPrinters.Cast<string>().ToList();

    private static DeviceCardViewModel CardOf(object sender) => (DeviceCardViewModel)((FrameworkElement)sender).DataContext;

    private static void ShowCode(int code) => MessageBox.Show($"操作失败，错误码：{code}", "BranoLin");

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        var card = CardOf(sender);
        var code = await _api.UnbindDeviceAsync(card.Sn);
        if (code == 0) _vm.RemoveDevice(card.Sn);
        else ShowCode(code);
    }

    private void AttachPrinter_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is not string printer) return;
        var card = CardOf(sender);
        var code = _ports.AddPort(printer, card.TcpPort);
        if (code == 0) _vm.UpdatePrinterDriver(card.Sn, printer);
        else ShowCode(code);
    }

    private async void ClearTasks_Click(object sender, RoutedEventArgs e)
    {
        var code = await _api.ClearCloudTasksAsync(CardOf(sender).Sn);
        if (code != 0) ShowCode(code);
    }
}
