using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Windows;

namespace MelteRex.UI
{
    public class WindowsScale
    {
        /// <summary>
        /// TaskBar: Phần chiều cao thanh TaskBar
        /// </summary>
        public static int GetTaskBarHeight()
        {
            // Screen bounds are in physical pixels; dividing by the scale gives WPF units. For
            // example, 1080 minus 1040 at scale 1.25 gives 32.
            return (int)((Screen.PrimaryScreen.Bounds.Height - Screen.PrimaryScreen.WorkingArea.Height) / getScalingFactor());
        }

        /// <summary>
        /// TaskBar: Phần chiều rộng thanh TaskBar
        /// </summary>
        public static int GetTaskBarWidth()
        {
            return (int)((Screen.PrimaryScreen.Bounds.Width - Screen.PrimaryScreen.WorkingArea.Width) / getScalingFactor());
        }

        /// <summary>
        /// Trả về giá trị Scale size WPF
        /// </summary>
        public static float getScalingFactor()
        {
            // When no taskbar takes height, the ratio is taken from height; otherwise width is
            // used, assuming a bottom taskbar leaves width unchanged.
            if (Screen.PrimaryScreen.Bounds.Height == Screen.PrimaryScreen.WorkingArea.Height)
            {
                return ((float)Screen.PrimaryScreen.WorkingArea.Height / (float)SystemParameters.PrimaryScreenHeight);
            }
            else
            {
                return ((float)Screen.PrimaryScreen.WorkingArea.Width / (float)SystemParameters.PrimaryScreenWidth);
            }
        }
        /// <summary>
        /// Puts the window in the bottom-right corner, 10 units clear of the taskbar, and runs on
        /// the window's dispatcher.
        /// </summary>
        public static void Resize(Window DialogIsOpen)
        {
            DialogIsOpen.Dispatcher.Invoke(() =>
            {
                //Cập nhật vị trí Window dựa theo vị trí và kích thước của taskbar
                DialogIsOpen.Left = SystemParameters.PrimaryScreenWidth - WindowsScale.GetTaskBarWidth() - DialogIsOpen.Width - 10;
                DialogIsOpen.Top = SystemParameters.PrimaryScreenHeight - WindowsScale.GetTaskBarHeight() - DialogIsOpen.Height - 10;
            });
        }
    }
}
