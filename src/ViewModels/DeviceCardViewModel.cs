/*
 * Wraps a DeviceInfo model as a bindable device card. UpdateFromModel copies the model's
 * changeable fields into change-notifying properties, and two computed properties turn the network
 * state and status code into display text.
 */
using BranoLin.Models;
using BranoLin.ViewModels.Base;

namespace BranoLin.ViewModels;

public class DeviceCardViewModel : ViewModelBase
{
    private readonly DeviceInfo _model;
    private string _devName = string.Empty;
    private string _deviceType = string.Empty;
    private string _netState = string.Empty;
    /// <summary>
    /// Stays -1 until the first UpdateFromModel, which StatusText shows as the unknown status.
    /// </summary>
    private int _status = -1;
    private string _printerName = string.Empty;

    public DeviceCardViewModel(DeviceInfo model) => _model = model;

    public string Sn => _model.Sn;
    public int TcpPort => _model.TcpPort;

    public string DevName    { get => _devName;    set => SetField(ref _devName, value); }
    public string DeviceType { get => _deviceType; set => SetField(ref _deviceType, value); }
    /// <summary>
    /// The derived text properties have no field of their own, so their change is raised here along
    /// with the source property.
    /// </summary>
    public string NetworkState { get => _netState;  set { SetField(ref _netState, value); OnPropertyChanged(nameof(NetworkStateText)); } }
    public int Status         { get => _status;     set { SetField(ref _status, value); OnPropertyChanged(nameof(StatusText)); } }
    public string PrinterName { get => _printerName; set => SetField(ref _printerName, value); }

    /// <summary>
    /// Only "online" and "offline" are translated; the LAN marker and any other value pass through
    /// unchanged, so an empty state shows as empty text.
    /// </summary>
    public string NetworkStateText => NetworkState switch
    {
        "局域网" => "局域网",
        "online" => "在线",
        "offline" => "离线",
        _ => NetworkState
    };

    public string StatusText => Status switch
    {
        -1 => "未知",
        0  => "正常",
        101 => "缺纸",
        102 => "开盖",
        109 => "打印机未连接",
        _ => "其他错误"
    };

    public void UpdateFromModel()
    {
        DevName = _model.DevName;
        DeviceType = _model.DeviceType;
        NetworkState = _model.NetworkState;
        Status = _model.Status;
        PrinterName = _model.PrinterName;
    }
}
