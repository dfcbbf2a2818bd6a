/*
 * Shows tray balloon tips through a tray icon that must first be set with SetTrayIcon; until then,
 * both methods do nothing.
 */
using System;
using Hardcodet.Wpf.TaskbarNotification;

namespace BranoLin.Services;

public class NotificationService
{
    private TaskbarIcon? _trayIcon;

    public void SetTrayIcon(TaskbarIcon icon) => _trayIcon = icon;

    public void ShowPrintNotification()
    {
        if (_trayIcon is null) return;
        // The local time of the notification is put into the message.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        _trayIcon.ShowBalloonTip(
            "新打印任务",
            $"收到新的打印任务，时间：{stamp}",
            BalloonIcon.Info);
    }

    public void ShowInfo(string title, string message)
    {
        _trayIcon?.ShowBalloonTip(title, message, BalloonIcon.Info);
    }
}
