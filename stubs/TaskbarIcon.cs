// Stand-in for the tray-icon library Hardcodet.NotifyIcon.Wpf, which is not to be had here:
// it keeps MainWindow's TaskbarIcon and hands the work on to H.NotifyIcon.Wpf.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public TaskbarIcon()
        {
            // MainWindow erzeugt das Icon im Code, nicht im visuellen Baum: hier anlegen
            ForceCreate(false);
        }
    }
}
