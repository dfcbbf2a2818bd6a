/*
 * Turns launch-at-login on or off for the current user through a value in the registry Run key
 * that holds the quoted executable path.
 */
using Microsoft.Win32;

namespace BranoLin.Services;

public class AutoStartService
{
    private const string RegKey  = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "BranoLin";

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegKey);
            // Counts as enabled whenever the value exists; its stored path is not compared with
            // the running executable.
            return key?.GetValue(AppName) != null;
        }
    }

    public void Enable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegKey, true);
        if (key == null) return;
        key.SetValue(AppName, $"\"{Environment.ProcessPath}\"");
    }

    public void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegKey, true);
        if (key == null) return;
        key.DeleteValue(AppName, false);
    }
}
