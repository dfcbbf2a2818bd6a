// Stand-in for Hardcodet.Wpf.TaskbarNotification (package Hardcodet.NotifyIcon.Wpf), which no
// registry here serves: the members NotificationService calls, handed on to the tray icon of the
// served package H.NotifyIcon.Wpf.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

public enum BalloonIcon
{
    Info
}

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    public void ShowBalloonTip(string title, string message, BalloonIcon symbol) =>
        ShowNotification(title, message, NotificationIcon.Info);
}
