using System.Linq;
using System.Windows.Controls;
using EvmeRen.Models;
using EvmeRen.ViewModels;

namespace EvmeRen.Views.Pages
{
    /// <summary>
    /// Device search page: the device list on the left, the tabs on the right.
    /// </summary>
    public partial class SearchPage : Page
    {
        public SearchPage()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent so NotifyIsSelectedToSouceBehavior (attached
            // during InitializeComponent) updates the count first; OnSelectionChanged then writes
            // the same count instead of the behavior adding to it again.
            deviceGrid.SelectionChanged += DeviceGrid_SelectionChanged;
        }

        private void DeviceGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events bubbling from elements inside the grid are not the grid's own.
            if (e.OriginalSource != deviceGrid) return;
            if (DataContext is SearchPageViewModel vm)
                vm.OnSelectionChanged(e, deviceGrid.SelectedItems.OfType<DeviceAccess>().ToArray());
        }
    }
}
