/*
 * Backs a settings page that acts on the device held by SelectedDevice: loading settings, saving
 * network settings, downloading the device log, rebooting, saving a device token and showing the
 * device license. Each command wraps a private async method, and all but the license one send the
 * device call through ConnectToDeviceAsync. That method turns exceptions into message boxes and
 * returns a TaskResult telling the caller whether to show its own failure message. The
 * Is...Executing flags follow each command's CanExecute, and CanSaveToken follows DeviceToken
 * through a subscription that Dispose releases. LogoutFunc is set by the owner and called when an
 * authorization error leads the user to choose logout.
 */
using System.Threading.Tasks;
using System.Windows;
using System;
using System.IO;
using Microsoft.Win32;
using EvmeRen.Models;
using EvmeRen.Utils;
using NLog;
using LogManager = NLog.LogManager;
using EvmeRen.Views.Windows;
using EvmeRen.Views.Common;

namespace EvmeRen.ViewModels
{
    class SettingPageViewModel : NotificationBase, IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public AsyncDelegateCommand WorkCommand { get; }
        public AsyncDelegateCommand SendCommand { get; }
        public AsyncDelegateCommand DownloadLogCommand { get; }
        public AsyncDelegateCommand RebootCommand { get; }
        public AsyncDelegateCommand SaveTokenCommand { get; }
        public AsyncDelegateCommand DeviceLicenseCommand { get; }

        private DeviceAccess _fieldSelectedDevice;
        /// <summary>
        /// Raises PropertyChanged only when the reference changes; assigning the same DeviceAccess
        /// again does nothing.
        /// </summary>
        public DeviceAccess SelectedDevice
        {
            get { return this._fieldSelectedDevice; }
            set
            {
                if (this._fieldSelectedDevice != value)
                {
                    this._fieldSelectedDevice = value;
                    this.RaisePropertyChanged(nameof(SelectedDevice));
                }
            }
        }

        public NotifyingProperty<string> DeviceToken { get; }
        public NotifyingProperty<bool> IsSendNetworkTaskExecuting { get; }
        public NotifyingProperty<bool> IsDownloadLogTaskExecuting { get; }
        public NotifyingProperty<bool> IsSaveTokenTaskExecuting { get; }
        public NotifyingProperty<bool> CanSaveToken { get; }
        /// <summary>
        /// Logout invokes this; while it is null, logging out does nothing.
        /// </summary>
        public Action LogoutFunc { get; set; }

        /// <summary>
        /// Holds the DeviceToken subscription so Dispose can release it.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public SettingPageViewModel()
        {
            this.IsSendNetworkTaskExecuting = new NotifyingProperty<bool>(false);
            this.IsDownloadLogTaskExecuting = new NotifyingProperty<bool>(false);
            this.IsSaveTokenTaskExecuting = new NotifyingProperty<bool>(false);
            this.CanSaveToken = new NotifyingProperty<bool>(false);

            this.DeviceToken = new NotifyingProperty<string>("");
            // Recomputes CanSaveToken on each DeviceToken change, e.g. a token of only spaces
            // gives false and "abc" gives true.
            this.DeviceToken.Subscribe((o, e) =>
            {
                this.CanSaveToken.Value = !Extensions.IsNullOrWhiteSpace(this.DeviceToken.Value);
            }).AddTo(this.disposables);

            this.WorkCommand = new AsyncDelegateCommand((o) => this.LoadCurrentSettingsAsync());
            this.SendCommand = new AsyncDelegateCommand((o) => this.SaveNetworkSettingsAsync());
            this.DownloadLogCommand = new AsyncDelegateCommand((o) => this.DownloadLogAsync());
            this.RebootCommand = new AsyncDelegateCommand((o) => this.RebootDeviceAsync());
            // Only this command passes its parameter on, because ShowDeviceLicenseAsync needs a
            // FrameworkElement to find the owner window.
            this.DeviceLicenseCommand = new AsyncDelegateCommand((v) => this.ShowDeviceLicenseAsync(v));

            this.SaveTokenCommand = new AsyncDelegateCommand((o) => this.SaveDeviceTokenAsync());

            // Each flag is the inverse of its command's CanExecute, re-read whenever the command
            // raises CanExecuteChanged.
            this.SendCommand.CanExecuteChanged += (o, e) => IsSendNetworkTaskExecuting.Value = !SendCommand.CanExecute(null);
            this.DownloadLogCommand.CanExecuteChanged += (o, e) => IsDownloadLogTaskExecuting.Value = !DownloadLogCommand.CanExecute(null);
            this.SaveTokenCommand.CanExecuteChanged += (o, e) => IsSaveTokenTaskExecuting.Value = !SaveTokenCommand.CanExecute(null);
        }

        private async Task LoadCurrentSettingsAsync()
        {
            Device device = this.SelectedDevice?.Device;
            if (device == null) { return; }
            // Passes true, so device errors get AccessErrorManager's message rather than the HTTP
            // 400/500 texts.
            var result = await this.ConnectToDeviceAsync(() => device.RequestSettingsContentWithAuthAsync(), device, true);
            // A default TaskResult, returned when the device reports failure without throwing, has
            // ErrorHandled false, so only that case shows this message.
            if (!result.Succeeded && !result.ErrorHandled)
            {
                MessageBox.Show("デバイスからの情報の取得に失敗しました。");
            }
        }

        private async Task SaveNetworkSettingsAsync()
        {
            DeviceAccess deviceAccess = this.SelectedDevice;
            Device device = deviceAccess?.Device;
            if (device == null) { return; }
            // The device call fills this context; afterwards it supplies the reload outcome and
            // the next device.
            Device.SendIpConfigContext context = new Device.SendIpConfigContext();
            var result = await this.ConnectToDeviceAsync(() => device.SendAndReloadIpConfigWithAuthAsync(context), device, false);
            if (!result.Succeeded)
            {
                if (!result.ErrorHandled)
                {
                    MessageBox.Show("ネットワーク設定の保存に失敗しました。");
                }
                return;
            }
            // 元のデバイスへのアクセスが喪失した場合
            if (context.ReloadResult && context.IsDeviceChanged && context.NextDevice != null)
            {
                // Replaces the Device on the same DeviceAccess object; SelectedDevice itself is
                // not reassigned.
                deviceAccess.Device = context.NextDevice;
            }
            // Without a next access address only the plain saved message appears; otherwise the
            // message also reports the new IP address.
            if (Extensions.IsNullOrWhiteSpace(context.NextDevice?.AccessAddress))
            {
                MessageBox.Show($"ネットワーク設定を保存しました。");
            }
            else
            {
                MessageBox.Show($"ネットワーク設定を保存しました。\nIPアドレスが{(context.NextDevice?.AccessAddress)}に変更されました。");
            }
        }

        private async Task DownloadLogAsync()
        {
            Device device = this.SelectedDevice?.Device;
            if (device == null) { return; }
            if (MessageBox.Show($"デバイスログの取得には1～5分ほど時間がかかる場合があります。ダウンロードを開始しますか？", "", MessageBoxButton.YesNo) != MessageBoxResult.Yes) { return; }
            String tmpFolderPath = System.IO.Path.GetTempPath();
            string tmpFilePath = null;
            // Picks the first name from safirgwlog0.tmp to safirgwlog99.tmp that is not yet in the
            // temp folder; if all 100 exist, tmpFilePath stays null and the download is abandoned.
            for (int i = 0; i < 100; i++)
            {
                var tmpPath = System.IO.Path.Combine(tmpFolderPath, $@"safirgwlog{i}.tmp");
                if (!File.Exists(tmpPath))
                {
                    tmpFilePath = tmpPath;
                    break;
                }
            }
            if (tmpFilePath == null) { MessageBox.Show("ログの保存場所を確保できませんでした。"); return; }

            //ログのダウンロード開始
            Device.RequestDeviceLogContext context = new Device.RequestDeviceLogContext();
            context.DownloadFilePath = tmpFilePath;
            var result = await this.ConnectToDeviceAsync(() => device.RequestDeviceLogWithAuthAsync(context), device, false);
            // A successful download needs all three: the device call succeeded, the context's own
            // Result is true, and the file really exists.
            if (!result.Succeeded || !context.Result || !File.Exists(context.DownloadFilePath))
            {
                // If the call succeeded but the log result or file is missing,
                // ConnectToDeviceAsync has shown nothing, so the message appears; after a failed
                // call it appears only if no error was handled.
                if (result.Succeeded || !result.ErrorHandled)
                {
                    MessageBox.Show("ログのダウンロードに失敗しました。");
                }
                return;
            }
            //ログ保存
            try
            {
                SaveFileDialog dialog = new SaveFileDialog()
                {
                    FileName = context.FileName,
                    Filter = "All files(*.*)|*.*",
                };
                // ShowDialog returns null or false on cancel; deleting the temp file frees its
                // name for the next download's slot search.
                if (!(dialog.ShowDialog() ?? false))
                {
                    File.Delete(context.DownloadFilePath);
                    MessageBox.Show("ログの保存を中断しました。");
                    return;
                }
                var savepath = dialog.FileName;
                // File.Move throws when the target exists, so an overwrite chosen in the dialog is
                // done by deleting the target first.
                if (File.Exists(savepath))
                {
                    File.Delete(savepath);
                }
                File.Move(context.DownloadFilePath, savepath);
            }
            catch (Exception e)
            {
                // A failure in the dialog, the delete or the move removes the temp file and
                // reports the exception text.
                File.Delete(context.DownloadFilePath);
                MessageBox.Show($"ログの保存に失敗しました。 {e.Message}");
                return;
            }
            MessageBox.Show("ログを保存しました。");
        }

        private async Task RebootDeviceAsync()
        {
            Device device = this.SelectedDevice?.Device;
            if (device == null) { return; }
            if (MessageBox.Show($"Evvonia Gateway デバイスを再起動しますか？", "", MessageBoxButton.YesNo) != MessageBoxResult.Yes) { return; }
            // Passing false lets HTTP 400/500 device errors show the specific texts inside
            // ConnectToDeviceAsync.
            var result = await this.ConnectToDeviceAsync(() => device.RequestRebootWithAuthAsync(), device, false);
            if (!result.Succeeded)
            {
                if (!result.ErrorHandled)
                {
                    MessageBox.Show("再起動を実行できませんでした。");
                }
                return;
            }
            MessageBox.Show("デバイスの再起動を開始しました。");
        }

        private async Task SaveDeviceTokenAsync()
        {
            Device device = this.SelectedDevice?.Device;
            if (device == null) { return; }
            // Sends the token value as it stands when the call starts.
            var result = await this.ConnectToDeviceAsync(() => device.SendDeviceTokenWithAuthAsync(this.DeviceToken.Value), device, false);
            if (!result.Succeeded)
            {
                if (!result.ErrorHandled)
                {
                    MessageBox.Show("デバイストークンの保存に失敗しました。");
                }
                return;
            }
            MessageBox.Show("デバイストークンを保存しました。");
        }

        private async Task ShowDeviceLicenseAsync(object obj)
        {
            FrameworkElement element = obj as FrameworkElement;
            // Any parameter that is not a FrameworkElement makes the command do nothing.
            if (element == null) { return; }

            // This path bypasses ConnectToDeviceAsync, so an exception or an empty license ends
            // silently with no message.
            try
            {
                Device device = this.SelectedDevice?.Device;
                if (device == null) { return; }
                var licenseContent = await device.RequestLicenseAsync();
                if (Extensions.IsNullOrWhiteSpace(licenseContent)) { return; }
                // The window is owned by and centred on the window that contains the element; Show
                // is modeless, so the page stays usable.
                var owner = Window.GetWindow(element);
                var window = new DeviceLicenseWindow()
                {
                    Owner = owner,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
                window.SetBrowserContent(licenseContent);
                window.Show();
            }
            catch (Exception)
            {
                return;
            }
        }

        // true:デバイスにログインしデバイス処理を実行できた
        private async Task<TaskResult> ConnectToDeviceAsync(Func<Task<Device.DeviceRequestResult>> action, Device device, bool showDeviceErrorMessage)
        {
            // Results are (true, true) when login and result both hold, the default (false, false)
            // when the device reports failure without throwing, and (false, true) after any caught
            // exception, since every catch shows a message.
            try
            {
                var deviceResult = await action();
                if (!deviceResult.Login || !deviceResult.Result)
                {
                    return new TaskResult();
                }
                return new TaskResult(true, true);
            }
            catch (EvvoniaDeviceAccessException e)
            {
                logger.Error(e);
                bool messageShown = false;
                // With showDeviceErrorMessage true the specific texts are skipped; with false,
                // only DeviceError statuses with HTTP 400 or 500 get them, e.g. a DeviceError with
                // 403 falls through to AccessErrorManager.
                if (!showDeviceErrorMessage && e.Status == DeviceAccessStatus.DeviceError)
                {
                    if (e.HttpCode == 400)
                    {
                        messageShown = true;
                        MessageBox.Show($"入力内容に不備があります。");
                    }
                    else if (e.HttpCode == 500)
                    {
                        messageShown = true;
                        MessageBox.Show($"デバイスが要求を処理できません。\nしばらく待ってからもう一度やり直してください。\n症状が改善しない場合、Evvonia GatewayデバイスのUSBケーブルと電源ケーブルを一度抜き、電源ケーブル・USBケーブルの順に挿しなおし、再度お試しください。");
                    }
                }
                if (!messageShown)
                {
                    var message = AccessErrorManager.GetMessage(e, device.AccessMode);
                    MessageBox.Show(message);
                }
                // After the message, authorization-type statuses also offer logout; choosing Yes
                // calls Logout, which runs LogoutFunc.
                if (e.Status == DeviceAccessStatus.Unauthorized || e.Status == DeviceAccessStatus.NoPermission || e.Status == DeviceAccessStatus.LoginError)
                {
                    if (MessageBox.Show($"ログアウトしますか？", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        this.Logout();
                    }
                }
            }
            catch (ArgumentException e)
            {
                // ArgumentException is not logged; its ParamName is appended to the input-error
                // message.
                MessageBox.Show($"入力内容に不備があります。({e.ParamName})");
            }
            catch(Exception e)
            {
                logger.Error(e);
                MessageBox.Show(e.Message);
            }
            return new TaskResult(false, true);
        }

        /// <summary>
        /// ErrorHandled true means a message was already shown, so callers skip their own; the
        /// default value has both fields false.
        /// </summary>
        private struct TaskResult
        {
            public bool Succeeded { get; }
            public bool ErrorHandled { get; }
            public TaskResult(bool succeeded, bool errorHandled)
            {
                this.Succeeded = succeeded;
                this.ErrorHandled = errorHandled;
            }
        }

        public void Logout()
        {
            this.LogoutFunc?.Invoke();
        }

        public void Clear()
        {
            // Resets only the token text; SelectedDevice and the other flags keep their values.
            this.DeviceToken.Value = "";
        }

        public void Dispose()
        {
            // Releases the DeviceToken subscription held in disposables.
            this.disposables.Dispose();
        }
    }
}
