using System;
using System.Collections.Generic;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.ViewModels;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// Applies static IP settings to several devices; the view model lives as long as the window.
    /// </summary>
    public partial class IPSettingWindow : Window
    {
        private readonly IPSettingWindowViewModel viewModel = new IPSettingWindowViewModel();

        public IPSettingWindow(List<Device> devices)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.SetDevices(devices);
            Closed += (s, e) => viewModel.Dispose();
        }

        private void FormatButton_Click(object sender, RoutedEventArgs e)
        {
            viewModel.IsPopupOpen.Value = true;
        }
    }
}
