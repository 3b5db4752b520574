// Stand-in for Hardcodet.NotifyIcon.Wpf (not served): its TaskbarIcon hands on to the served
// H.NotifyIcon.Wpf, under the Hardcodet names the UI uses.
namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// Which mouse button opens the tray popup; each value maps to H.NotifyIcon's mode of the same name.
    /// </summary>
    public enum PopupActivationMode
    {
        RightClick
    }

    /// <summary>
    /// The tray icon. Made in code it is in no visual tree, so it creates its shell icon at once.
    /// </summary>
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public TaskbarIcon()
        {
            ForceCreate(false);
        }

        public new PopupActivationMode PopupActivation
        {
            set => base.PopupActivation = Enum.Parse<H.NotifyIcon.Core.PopupActivationMode>(value.ToString());
        }
    }
}
