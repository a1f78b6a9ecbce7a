// Stand-in for the Hardcodet.NotifyIcon.Wpf package (not served here). The tray work is done by the
// served H.NotifyIcon.Wpf, whose TaskbarIcon already has what the XAML sets (IconSource,
// ToolTipText, LeftClickCommand, Visibility) and ShowCustomBalloon/CloseBalloon; this adds the two
// members MainWindow calls under their Hardcodet names, ShowBalloonTip and HideBalloonTip, and
// BalloonIcon.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info,
    }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, NotificationIcon.Info);
        }

        public void HideBalloonTip()
        {
            ClearNotifications();
        }
    }
}
