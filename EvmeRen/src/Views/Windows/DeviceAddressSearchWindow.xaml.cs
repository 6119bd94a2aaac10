using System.Windows;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// Asks for a device IP address; SearchIP is set only when OK is pressed.
    /// </summary>
    public partial class DeviceAddressSearchWindow : Window
    {
        public string SearchIP { get; private set; }

        public DeviceAddressSearchWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SearchIP = addressBox.Text.Trim();
            DialogResult = true;
        }
    }
}
