/*
 * Drives a connect page. A device is passed in through SetDevice, and WorkCommand runs
 * ConnectToDevice, which sends the device an authenticated settings request. On success it asks
 * the owner to show the settings page. On failure it records an ErrorInfo snapshot, which
 * CopyError later puts on the clipboard as JSON, and switches the visibility flags to the error
 * layout. Navigation and logout go through the PageMoveRequest and LogoutFunc callbacks, which do
 * nothing while unset.
 */
using Newtonsoft.Json;
using EvmeRen.Models;
using EvmeRen.Utils;
using EvmeRen.Views.Common;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace EvmeRen.ViewModels
{
    class ConnectPageViewModel : NotificationBase, IDisposable
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public NotifyingProperty<string> ErrorMessage { get; } = new NotifyingProperty<string>("");
        public AsyncDelegateCommand WorkCommand { get; }
        public DelegateCommand LogoutCommand { get; }
        public DelegateCommand CopyErrorCommand { get; }

        /// <summary>
        /// Set by the owner and invoked with PageId.Setting only when the settings request reports
        /// both Login and Result as true.
        /// </summary>
        public Action<PageId> PageMoveRequest { get; set; }
        public Action LogoutFunc { get; set; }

        /// <summary>
        /// The starting values match what Clear restores, where only the normal button is visible.
        /// IsTaskExecuting is not touched by Clear.
        /// </summary>
        public NotifyingProperty<bool> IsFirstTextVisible { get; } = new NotifyingProperty<bool>(false);
        public NotifyingProperty<bool> IsFirstTextIpManualVisible { get; } = new NotifyingProperty<bool>(false);
        public NotifyingProperty<bool> IsFirstTextUsbVisible { get; } = new NotifyingProperty<bool>(false);
        public NotifyingProperty<bool> IsErrorTextVisible { get; } = new NotifyingProperty<bool>(false);
        public NotifyingProperty<bool> IsAdditionalMessageVisible { get; } = new NotifyingProperty<bool>(false);
        public NotifyingProperty<bool> IsNormalButtonVisible { get; } = new NotifyingProperty<bool>(true);
        public NotifyingProperty<bool> IsRetryButtonVisible { get; } = new NotifyingProperty<bool>(false);
        public NotifyingProperty<bool> IsLogoutButtonVisible { get; } = new NotifyingProperty<bool>(false);
        public NotifyingProperty<bool> IsTaskExecuting { get; } = new NotifyingProperty<bool>(false);

        private DeviceAccess _fieldSelectedDevice = null;
        public DeviceAccess SelectedDevice
        {
            get
            {
                return _fieldSelectedDevice;
            }
            private set
            {
                // Raises a change notification only when the reference differs, so assigning the
                // same device again is silent.
                if (_fieldSelectedDevice != value)
                {
                    _fieldSelectedDevice = value;
                    RaisePropertyChanged(nameof(SelectedDevice));
                }
            }
        }

        public ConnectPageViewModel()
        {
            WorkCommand = new AsyncDelegateCommand((obj) => ConnectToDevice());
            LogoutCommand = new DelegateCommand(Logout);
            CopyErrorCommand = new DelegateCommand(CopyError);
            // Recomputes IsTaskExecuting from the command's CanExecute each time the command
            // signals a change.
            WorkCommand.CanExecuteChanged += (object o, EventArgs e) =>
            {
                IsTaskExecuting.Value = !WorkCommand.CanExecute(null);
            };
        }

        /// <summary>
        /// A null device, or one whose Device is null, still replaces SelectedDevice but leaves the
        /// flags as they were. Otherwise exactly one intro text is shown: the USB text when
        /// AccessMode is Usb, and the general text for any other mode.
        /// </summary>
        public void SetDevice(DeviceAccess device)
        {
            this.SelectedDevice = device;

            if (device != null && device.Device != null)
            {
                var usb = device.Device.AccessMode == DeviceAccessMode.Usb;
                IsFirstTextVisible.Value = !usb;
                IsFirstTextUsbVisible.Value = usb;
            }
        }

        public void Clear()
        {
            ErrorMessage.Value = "";
            IsFirstTextVisible.Value = false;
            IsFirstTextIpManualVisible.Value = false;
            IsFirstTextUsbVisible.Value = false;
            IsErrorTextVisible.Value = false;
            IsAdditionalMessageVisible.Value = false;
            IsNormalButtonVisible.Value = true;
            IsRetryButtonVisible.Value = false;
            IsLogoutButtonVisible.Value = false;
        }

        /// <summary>
        /// Callers may override single flags after this call, as the access-error path does.
        /// </summary>
        private void ShowError()
        {
            IsFirstTextVisible.Value = false;
            IsFirstTextIpManualVisible.Value = false;
            IsFirstTextUsbVisible.Value = false;
            IsErrorTextVisible.Value = true;
            IsAdditionalMessageVisible.Value = false;
            IsNormalButtonVisible.Value = false;
            IsRetryButtonVisible.Value = true;
            IsLogoutButtonVisible.Value = false;
        }

        /// <summary>
        /// Holds one failure for CopyError to serialize. Every property opts in with JsonProperty.
        /// </summary>
        [JsonObject]
        private class ErrorInfo
        {
            [JsonProperty]
            public string Time { get; set; }
            [JsonProperty]
            public string Address { get; set; }
            [JsonProperty]
            public string Serial { get; set; }
            [JsonProperty]
            public string Version { get; set; }
            [JsonProperty]
            public string User { get; set; }
            [JsonProperty]
            public bool Login { get; set; }
            [JsonProperty]
            public bool RequestResult { get; set; }
            [JsonProperty]
            public string Message { get; set; }
            [JsonProperty]
            public string[] Exception { get; set; }
        }

        private ErrorInfo errorInfo = null;

        /// <summary>
        /// Overwrites any earlier snapshot, so only the latest failure can be copied. Each "\r\n"
        /// is folded to "\n" before splitting, so it yields one break instead of an empty entry.
        /// For example, "A\r\nB" becomes ["A", "B"]. Serial and Version are read at call time, so
        /// any refresh a caller runs first is reflected here.
        /// </summary>
        private void StoreErrorInfo(Device device, Exception exception, string message, Device.DeviceRequestResult requestResult)
        {
            this.errorInfo = new ErrorInfo
            {
                Exception = exception == null ? null : exception.ToString().Replace("\r\n", "\n").Split(new char[] { '\n', '\r' }),
                Address = device.AccessAddress,
                Serial = device.DeviceSerial.Value,
                Version = device.DeviceVersion.Value,
                Time = DateTimeOffset.Now.ToString(),
                Login = requestResult.Login,
                RequestResult = requestResult.Result,
                User = ((App)Application.Current).Core.Account.MailAddress,
                Message = message
            };
        }

        private async Task ConnectToDevice()
        {
            // Returns without feedback when nothing is selected.
            var device = SelectedDevice?.Device;
            if (device == null)
            {
                // no device selected
                return;
            }

            try
            {
                var res = await device.RequestSettingsContentWithAuthAsync();
                // Both flags must be true to navigate. Any other combination falls through to the
                // failure steps below.
                if (res.Login && res.Result)
                {
                    PageMoveRequest?.Invoke(PageId.Setting);
                    return;
                }

                // get device info
                await device.AcquireDeviceInfoAsync();
                StoreErrorInfo(device, null, "", res);
                MessageBox.Show("デバイスからの情報の取得に失敗しました。");
                return;
            }
            catch (EvvoniaDeviceAccessException e)
            {
                logger.Error(e);
                // Device info is re-read only when the status is not Disconnected and an HTTP code
                // above zero was received. A Disconnected status skips the re-read whatever the
                // code.
                if (e.Status != DeviceAccessStatus.Disconnected && e.HttpCode > 0)
                {
                    await device.AcquireDeviceInfoAsync();
                }

                // access error
                var message = AccessErrorManager.GetMessage(e, device.AccessMode);
                // An empty DeviceRequestResult is stored because no request result exists on this
                // path.
                StoreErrorInfo(device, e, message, new Device.DeviceRequestResult());
                ErrorMessage.Value = message;
                ShowError();
                MessageBox.Show(message);

                // These adjustments run after the blocking message box, on top of ShowError's
                // layout. A USB disconnect adds the extra message, while the three authentication
                // statuses replace retry with logout and offer to log out at once.
                if (e.Status == DeviceAccessStatus.Disconnected && device.AccessMode == DeviceAccessMode.Usb)
                {
                    IsAdditionalMessageVisible.Value = true;
                } else if (e.Status == DeviceAccessStatus.Unauthorized || e.Status == DeviceAccessStatus.NoPermission || e.Status == DeviceAccessStatus.LoginError)
                {
                    IsRetryButtonVisible.Value = false;
                    IsLogoutButtonVisible.Value = true;

                    if (MessageBox.Show("ログアウトしますか？", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        Logout();
                    }
                }
            }
            catch (Exception e)
            {
                StoreErrorInfo(device, e, "", new Device.DeviceRequestResult());
                logger.Error(e);
                var message = e.Message;
                ErrorMessage.Value = message;
                ShowError();
                MessageBox.Show(message);
            }
        }

        private void CopyError()
        {
            // Does nothing until a failure has stored a snapshot. The snapshot is kept after
            // copying, so it can be copied again.
            if (this.errorInfo != null)
            {
                Clipboard.SetText(Newtonsoft.Json.JsonConvert.SerializeObject(this.errorInfo, Newtonsoft.Json.Formatting.Indented));
                MessageBox.Show("エラー情報をクリップボードにコピーしました。");
            }
        }

        /// <summary>
        /// Also called directly when the user confirms logout after an authentication error.
        /// </summary>
        public void Logout()
        {
            LogoutFunc?.Invoke();
        }

        #region IDisposable Support

        public void Dispose()
        {
        }

        #endregion
    }
}
