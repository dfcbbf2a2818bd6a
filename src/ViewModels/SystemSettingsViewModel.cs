/*
 * Edits the system settings. Load reads the multi-print and message flags from the database and
 * the auto-start state from the registry. Save writes them back and raises SettingsChanged so a
 * listener can apply them. Nothing is stored until Save runs.
 */
using BranoLin.Helpers;
using BranoLin.Models;
using BranoLin.Services;
using BranoLin.ViewModels.Base;

namespace BranoLin.ViewModels;

public class SystemSettingsViewModel : ViewModelBase
{
    public event Action? SettingsChanged;
    private readonly DatabaseService _db;
    private readonly AutoStartService _autoStart;
    private bool _multiPrint;
    private bool _showMessage;
    private bool _autoStartEnabled;

    public SystemSettingsViewModel(DatabaseService db, AutoStartService autoStart)
    {
        _db = db;
        _autoStart = autoStart;
    }

    public bool MultiPrint   { get => _multiPrint;   set => SetField(ref _multiPrint, value); }
    public bool ShowMessage  { get => _showMessage;  set => SetField(ref _showMessage, value); }
    public bool AutoStartEnabled { get => _autoStartEnabled; set => SetField(ref _autoStartEnabled, value); }

    public void Load()
    {
        var conf = _db.GetSysConf();
        MultiPrint = conf.MultiPrint;
        ShowMessage = conf.ShowMessage;
        AutoStartEnabled = _autoStart.IsEnabled;
    }

    public RelayCommand SaveCommand => new(Save);

    /// <summary>
    /// Writes the flags to the database, then switches auto-start to match the checkbox, and raises
    /// SettingsChanged last, once both are stored.
    /// </summary>
    private void Save()
    {
        _db.SetSysConf(new SystemConfig { MultiPrint = MultiPrint, ShowMessage = ShowMessage });
        if (AutoStartEnabled) _autoStart.Enable();
        else            _autoStart.Disable();
        SettingsChanged?.Invoke();
    }
}
