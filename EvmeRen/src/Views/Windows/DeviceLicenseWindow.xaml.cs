using System.Windows;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// Shows the licence HTML read from a device.
    /// </summary>
    public partial class DeviceLicenseWindow : Window
    {
        public DeviceLicenseWindow()
        {
            InitializeComponent();
        }

        public void SetBrowserContent(string html)
        {
            browser.NavigateToString(html);
        }
    }
}
