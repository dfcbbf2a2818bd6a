using System.Windows;
using BranoLin.Services;
using BranoLin.ViewModels;

namespace BranoLin.Views;

public partial class AddDeviceWindow : Window
{
    private readonly CloudApiService _api;
    private readonly MainViewModel _vm;

    public AddDeviceWindow(CloudApiService api, MainViewModel vm)
    {
        _api = api;
        _vm = vm;
        InitializeComponent();
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var sn = SnBox.Text.Trim();
        var code = await _api.BindDeviceAsync(sn, CrcBox.Text.Trim());
        if (code != 0)
        {
            MessageBox.Show($"绑定失败，错误码：{code}", Title);
            return;
        }
        _vm.AddDevice(sn, NameBox.Text.Trim());
        Close();
    }
}
