/*
 * Backs a device search page: it exposes the app core's shared list of found devices and offers
 * commands to search, add a device by IP address or USB, open IP settings for selected rows, and
 * log out. It creates and owns a connect child view model and a setting child view model.
 * Selection changes from the view go through OnSelectionChanged, which passes the chosen device to
 * both children and picks the tab to show. Logout clears both children, logs out the core and asks
 * the host to show the login page. Both children call back into that logout through their hooks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using EvmeRen.Constants;
using EvmeRen.Models;
using EvmeRen.Utils;
using EvmeRen.Views.Windows;

namespace EvmeRen.ViewModels
{
    internal class SearchPageViewModel: NotificationBase, IDisposable
    {
        #region Enum
        /// <summary>
        /// Members are cast to int and stored in TabIndex, so their declared order sets the index
        /// each one maps to, from Instruction as 0 up to Info as 4.
        /// </summary>
        private enum TabId
        {
            Instruction,
            Connect,
            Setting,
            List,
            Info,
        }

        #endregion

        #region Properties

        /// <summary>
        /// Nothing is stored here: each read goes to the application's Core, so devices added on
        /// this page land in the same collection that the search fills.
        /// </summary>
        public ObservableCollection<DeviceAccess> Devices => ((App)Application.Current).Core.SearchedDevices;

        public AsyncDelegateCommand SearchCommand { get; }

        public DelegateCommand<Object> AddDeviceCommand { get; }
        public DelegateCommand<Object> AddDeviceByUsbCommand { get; }

        public DelegateCommand<Object> IpListSettingCommand { get;}
        public DelegateCommand LogoutCommand { get; }

        /// <summary>
        /// The host assigns this. Logout invokes it with PageId.Login, and while it is null,
        /// logging out does not navigate.
        /// </summary>
        public Action<PageId> PageMoveRequest { get; set; } = null;

        public NotifyingProperty<int> SelectedItemsCount { get; }

        private DeviceAccess _fieldSelectedDevice = null;

        public DeviceAccess SelectedDevice
        {
            get
            {
                return _fieldSelectedDevice;
            }

            set
            {
                // The change notice is raised only when a different reference is assigned, so
                // setting the same device again raises nothing.
                if (_fieldSelectedDevice != value)
                {
                    _fieldSelectedDevice = value;
                    RaisePropertyChanged(nameof(SelectedDevice));
                }
            }
        }

        public NotifyingProperty<int> TabIndex { get; }

        public NotifyingProperty<int> SearchProgress { get; }

        public NotifyingProperty<bool> IsSearchTaskExecuting { get; }

        public NotifyingProperty<String> AccountAddress { get; }
        public NotifyingProperty<String> AccountScope { get; }
        public NotifyingProperty<String> AccountAgency { get; }

        public NotifyingProperty<bool> IsPopupOpen { get; }

        public ConnectPageViewModel ConnectPageViewModel { get; }
        public SettingPageViewModel SettingPageViewModel { get; }

        #endregion
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public SearchPageViewModel()
        {
            var model = ((App)Application.Current).Core;

            ConnectPageViewModel= new ConnectPageViewModel().AddTo(disposables);
            SettingPageViewModel= new SettingPageViewModel().AddTo(disposables);

            IsPopupOpen = new NotifyingProperty<bool>(false);
            AccountAddress = new NotifyingProperty<string>(model.Account.MailAddress);
            AccountScope = new NotifyingProperty<string>(string.Join(",", model.Account.Scopes));
            AccountAgency = new NotifyingProperty<string>(model.Account.AgencyName);
            SelectedItemsCount = new NotifyingProperty<int>(0);

            TabIndex = new NotifyingProperty<int>((int)TabId.Instruction);
            SearchProgress = new NotifyingProperty<int>(0);
            IsSearchTaskExecuting = new NotifyingProperty<bool>(false);

            SearchCommand = new AsyncDelegateCommand(o => SearchAsync(o));
            // Each time the command's executability changes, the flag is set to its inverse, so it
            // reads true while the command reports that it can't run.
            SearchCommand.CanExecuteChanged += (o, e) =>  IsSearchTaskExecuting.Value = !SearchCommand.CanExecute(null); 

            AddDeviceCommand = new DelegateCommand<Object>(o => {
                var dialog = new DeviceAddressSearchWindow()
                {
                    Owner = Window.GetWindow(o as DependencyObject),
                };
                dialog.ShowDialog();
                var ip = dialog.SearchIP;
                // A cancelled dialog or a blank address does nothing.
                if(dialog.DialogResult == true && !ip.IsNullOrWhiteSpace())
                {
                    var gateway = AddDeviceByIpAddress(ip);
                    if(gateway != null)
                    {
                        // When the command parameter is a list control, the returned entry is
                        // selected, whether it was just added or already existed.
                        if(o is Selector selector) selector.SelectedItem = gateway;
                    }
                }
            });

            AddDeviceByUsbCommand = new DelegateCommand<Object>(o =>
            {
                var gateway = AddDeviceByUsb();
                if(gateway != null)
                {
                    if(o is Selector selector) selector.SelectedItem = gateway;
                }
            });
            IpListSettingCommand = new DelegateCommand<object>(o =>
            {
                // Any parameter other than a DataGrid is ignored. Because of the null-conditional
                // access, the window can receive null when the grid has no selected-items
                // collection.
                if(!(o is DataGrid datagrid)) return;
                var selectedItems = datagrid.SelectedItems?
                    .OfType<DeviceAccess>()
                    .Select(x=> x.Device)
                    .ToList();
                var option = new IPSettingWindow(selectedItems)
                {
                    Owner = Window.GetWindow(datagrid),
                };
                option.ShowDialog();
            });

            LogoutCommand= new DelegateCommand( () => Logout());

            // A Login request from the connect child logs out fully, and a Setting request
            // switches to the settings tab. Every other page id is ignored.
            ConnectPageViewModel.PageMoveRequest = id => {
                if(id == PageId.Login)
                {
                    Logout(); 
                }
                else if(id == PageId.Setting)
                {
                    TabIndex.Value = (int)TabId.Setting;
                }
            };
            ConnectPageViewModel.LogoutFunc = ()=> Logout();
            SettingPageViewModel.LogoutFunc = ()=> Logout();
        }

        public DeviceAccess AddDeviceByIpAddress(String address)
        {
            var model = ((App)Application.Current).Core;
            // The device is created in manual IP access mode with an empty string as the third
            // argument.
            var device = model.CreateDeviceFromIpAddress(address, DeviceAccessMode.IpManual, "");
            return AddDevice(device);
        }

        public DeviceAccess AddDeviceByUsb()
        {
            var model = ((App)Application.Current).Core;
            var device = model.CreateDeviceUsbConnected();
            return AddDevice(device);
        }

        private DeviceAccess AddDevice(Device dev)
        {
            // Entries are matched by AccessAddress, so adding the same address twice returns the
            // first DeviceAccess instead of a duplicate.
            var exists = Devices.FirstOrDefault(x=> x?.Device?.AccessAddress == dev?.AccessAddress);
            if(exists != null) return exists;
            var gateway = new DeviceAccess() {
                Device = dev,
            };
            Devices.Add(gateway);
            return gateway;
        }

        /// <summary>
        /// Keeps this view model and both children pointing at the same device. Passing null clears
        /// the selection in all three.
        /// </summary>
        private void ChangeDevice(DeviceAccess device)
        {
            SelectedDevice = device;
            ConnectPageViewModel.SetDevice(device);
            SettingPageViewModel.SelectedDevice = device;
        }
        private void Logout()
        {
            // Both children are cleared before the core logs out and before the host is asked to
            // navigate.
            SettingPageViewModel.Clear();
            ConnectPageViewModel.Clear();
            ((App)Application.Current).Core.Logout();
            PageMoveRequest?.Invoke(PageId.Login);
        }

        private async Task SearchAsync(Object obj)
        {
            // The dispatcher is taken from the parameter only when it is a FrameworkElement,
            // otherwise null is passed. Each progress report is written to SearchProgress.
            await ((App)Application.Current).Core
                .SearchDevicesAsync(
                    (obj as FrameworkElement)?.Dispatcher,
                    x => SearchProgress.Value = x);
        }

        public void OnSelectionChanged(SelectionChangedEventArgs e, DeviceAccess[] selectedItems)
        {
            var items = selectedItems.Length;

            // The connect child is cleared on every selection change, before the new device is
            // chosen.
            ConnectPageViewModel.Clear();

            // With one row selected, a connected device opens Setting and an unconnected one opens
            // Connect. With three rows selected, the device is cleared and List is shown. With
            // none, Instruction is shown.
            if (items == 1)
            {
                ChangeDevice(selectedItems.FirstOrDefault());
                var gatewayConnected = (SelectedDevice?.Device != null) && SelectedDevice.Device.IsConnected;
                TabIndex.Value = gatewayConnected ? (int)TabId.Setting : (int)TabId.Connect;
            }
            else
            {
                ChangeDevice(null);
                TabIndex.Value = (items > 0) ? (int)TabId.List : (int)TabId.Instruction;
            }
            // This is set last, after the device and tab are already updated.
            SelectedItemsCount.Value = items;
        }

        #region IDispose

        public void Dispose()
        {
            // Disposes the two child view models registered in the constructor.
            disposables.Dispose();
        }
        #endregion
    }
}
