/*
 * Lets the user pick devices, edit or import their IP settings, and push those settings to each
 * selected device. IPSettingWindowViewModel owns the rows: SetDevices wraps each Device in a
 * DeviceEdit, ReadFileAsync fills the rows' edit copies from a CSV file, and
 * GetAndSetSettingsAsync runs ExecuteAsync on every checked row one after another. Each DeviceEdit
 * keeps the live device next to an editable copy. It fetches the device's current settings,
 * overlays the edited values, sends them, and turns every outcome into a Status value. HasError is
 * derived from that Status.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using EvmeRen.Models;
using EvmeRen.Utils;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// Owns the DeviceEdit rows and disposes them, both when the list is replaced and when the view
    /// model itself is disposed.
    /// </summary>
    class IPSettingWindowViewModel : NotificationBase, IDisposable
    {
        public NotifyingProperty<bool> IsPopupOpen { get; }
        public NotifyingProperty<bool> IsTaskInactive { get; }
        public AsyncDelegateCommand StartSettingCommand { get; }
        public AsyncDelegateCommand ReadFileCommand { get; }
        public DelegateCommand ClosePopupCommand { get; }
        public string FileFormatDescription { get; }
        public string FileFormatExample { get; }

        public ObservableCollection<DeviceEdit> Devices { get; } = new ObservableCollection<DeviceEdit>();

        public IPSettingWindowViewModel()
        {
            IsPopupOpen = new NotifyingProperty<bool>(false);
            IsTaskInactive = new NotifyingProperty<bool>(true);
            // Both commands wrap async methods. Their CanExecute state is what IsTaskInactive
            // mirrors below.
            StartSettingCommand = new AsyncDelegateCommand(_ => GetAndSetSettingsAsync());
            ReadFileCommand = new AsyncDelegateCommand(_ => ReadFileAsync());
            ClosePopupCommand = new DelegateCommand(() => IsPopupOpen.Value = false);

            FileFormatDescription =
                "Version,1\n" +
                "Mode,list\n" +
                "シリアル1,IPアドレス1,サブネットマスク1,デフォルトゲートウェイ1,プライマリDNS1,セカンダリDNS1\n" +
                "シリアル2,IPアドレス2,サブネットマスク2,デフォルトゲートウェイ2,プライマリDNS2,セカンダリDNS2\n" +
                "シリアル3,IPアドレス3,サブネットマスク3,デフォルトゲートウェイ3,プライマリDNS3,セカンダリDNS3\n";
            FileFormatExample =
                "Version,1\n" +
                "Mode,list\n" +
                "001F7BXXXXXX,192.168.0.5,255.255.255.0,192.168.0.1,192.168.0.1,1.1.1.1\n" +
                "001F7BYYYYYY,10.1.0.10,255.255.0.0,10.1.0.1,8.8.8.8,8.8.4.4\n";

            // Keeps IsTaskInactive equal to the apply command's current CanExecute result, so the
            // view can bind to a plain bool.
            StartSettingCommand.CanExecuteChanged += (o, e) => IsTaskInactive.Value = StartSettingCommand.CanExecute(null);
        }

        /// <summary>
        /// Applies the edits only to rows whose checkbox (IsEnabled) is set, after the user
        /// confirms. Results are reported per row through each row's Status, not through this
        /// method.
        /// </summary>
        async Task GetAndSetSettingsAsync()
        {
            // The filter is snapshotted with ToArray, so rows whose IsEnabled changes during
            // execution do not alter the set being processed.
            var targets = Devices.Where(x => x.IsEnabled.Value).ToArray();
            if (targets.Length == 0)
            {
                MessageBox.Show("設定したいデバイスの左端ボックスにチェックを入れてください。");
                return;
            }

            if (MessageBox.Show($"{targets.Length}台のデバイスに変更した設定を適用しますか？", "確認",
                MessageBoxButton.YesNo, MessageBoxImage.Question)
                == MessageBoxResult.No)
            {
                return;
            }

            // Every target is marked Waiting before any work starts, so the whole batch shows as
            // queued while the devices are processed one at a time below.
            foreach (var item in targets)
            {
                item.Status = DeviceEditStatus.Waiting;
            }
            foreach (var item in targets)
            {
                await item.ExecuteAsync();
            }

            // The completion message appears even if some rows ended in an error status. Those
            // errors are visible only on the rows.
            MessageBox.Show("設定を完了しました。");
        }

        /// <summary>
        /// Parses the whole CSV into a serial-to-values map before touching any row. A format error
        /// therefore leaves every row unchanged and only shows a message.
        /// </summary>
        async Task ReadFileAsync()
        {
            string file;
            try
            {
                var dialog = new OpenFileDialog()
                {
                    Filter = "CSV file(*.csv)|*.csv|All files(*.*)|*.*",
                };
                // A null dialog result is treated like cancel, and the method returns without
                // reading anything.
                var result = dialog.ShowDialog() ?? false;
                if (!result)
                {
                    return;
                }
                file = dialog.FileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show("ファイルの読み込みに失敗しました。 " + ex.Message);
                return;
            }

            // read file
            var dic = new Dictionary<string, List<string>>();
            try
            {
                using (var stream = new StreamReader(file))
                {
                    // Counts every physical line, blank ones included, so the 1-based line number
                    // in error messages (lineNum + 1) matches the line in the file.
                    int lineNum = 0;
                    string line;
                    while ((line = await stream.ReadLineAsync()) != null)
                    {
                        // Fields are trimmed and split on plain commas, so quoted fields
                        // containing commas are not supported.
                        var arr = line.Split(',').Select(x => x.Trim()).ToArray();
                        if (lineNum == 0)
                        {
                            // The first line must be "version" (case-insensitive) followed by an
                            // integer. The integer itself is not checked any further.
                            if (arr.Length < 2 || arr[0].ToLower() != "version" || !int.TryParse(arr[1], out var _))
                            {
                                throw new Exception("非対応のファイル形式です。");
                            }
                        }
                        else if (lineNum == 1)
                        {
                            // The second line must be "mode,list" in any letter case. A blank
                            // first or second line fails these checks, because only later lines
                            // may be blank.
                            if (arr.Length < 2 || arr[0].ToLower() != "mode" || arr[1].ToLower() != "list")
                            {
                                throw new Exception("モード指定が記述されていないか、非対応の形式です。");
                            }
                        }
                        else if (!line.IsNullOrWhiteSpace())
                        {
                            // Data rows need at least a serial and five address fields. Extra
                            // fields are still validated as addresses, but only the first five are
                            // applied.
                            if (arr.Length < 6)
                            {
                                throw new Exception($"パラメータの数が足りません。（{lineNum + 1}行目）");
                            }

                            // Serials are upper-cased here, and the later lookup uses the device's
                            // serial as-is, so a device serial containing lowercase letters never
                            // matches.
                            var serial = arr[0].ToUpper();
                            var list = new List<string>();
                            for (int i = 1; i < arr.Length; i++)
                            {
                                if (arr[i].IsNullOrWhiteSpace())
                                {
                                    list.Add("");
                                    continue;
                                }
                                // Non-empty fields must parse as IP addresses. The parsed
                                // address's string form is stored, not the raw text.
                                if (IpAddressHelper.IsValidIpAddress(arr[i], out var ipAddr))
                                {
                                    list.Add(ipAddr.ToString());
                                }
                                else
                                {
                                    throw new Exception($"文字列をアドレスとして読み取れません。（{lineNum + 1}行目、要素{i}）");
                                }
                            }

                            // Explicit duplicate check, so the error carries the serial and line
                            // number instead of the bare exception Dictionary.Add would throw.
                            if (dic.ContainsKey(serial))
                            {
                                throw new Exception($"シリアル指定が重複しています。（{serial}、{lineNum + 1}行目）");
                            }
                            dic.Add(serial, list);
                        }
                        lineNum++;
                    }

                    // Rows whose serial is absent from the file keep their current values. File
                    // serials that match no row are ignored.
                    foreach (var device in Devices)
                    {
                        if (dic.TryGetValue(device.DeviceOriginal.DeviceSerial.Value, out var newParam))
                        {
                            // Cleared before the new values are written. DeviceEdit's subscription
                            // reacts only when this flag reads true, marking the row Dirty and
                            // checking it.
                            device.DeviceForEdit.IsIpConfigDirty.Value = false;
                            // Importing always switches the row to a static configuration,
                            // whatever mode it had before.
                            device.DeviceForEdit.IpConfig = IpConfigMode.Static;
                            device.DeviceForEdit.IpAddress.Value = newParam[0];
                            device.DeviceForEdit.SubnetMask.Value = newParam[1];
                            device.DeviceForEdit.DefaultRouter.Value = newParam[2];
                            device.DeviceForEdit.PrimaryDns.Value = newParam[3];
                            device.DeviceForEdit.SecondaryDns.Value = newParam[4];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Existing rows are disposed before Clear so their subscriptions on the edit copies are
        /// released. Each incoming device then gets a fresh DeviceEdit with a new copy.
        /// </summary>
        public void SetDevices(IEnumerable<Device> devices)
        {
            foreach (var item in Devices)
            {
                item.Dispose();
            }
            Devices.Clear();
            foreach (var item in devices)
            {
                Devices.Add(new DeviceEdit(item));
            }
        }

        /// <summary>
        /// Disposes the rows but does not clear the collection.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in Devices)
            {
                item.Dispose();
            }
        }
    }

    /// <summary>
    /// One row of the device list. Edits go to DeviceForEdit, and ExecuteAsync writes them onto
    /// DeviceOriginal and sends them from there.
    /// </summary>
    public class DeviceEdit : NotificationBase, IDisposable
    {
        /// <summary>
        /// The live device that requests and sends go through. After a reload that reports a device
        /// change, it is replaced by the new device.
        /// </summary>
        Device _fieldDeviceOriginal = default(Device);
        public Device DeviceOriginal
        {
            get => _fieldDeviceOriginal;
            set
            {
                if (_fieldDeviceOriginal != value)
                {
                    _fieldDeviceOriginal = value;
                    RaisePropertyChanged(nameof(DeviceOriginal));
                }
            }
        }
        /// <summary>
        /// Copy produced by CopyForEdit, which the user and the file import modify. It is disposed
        /// together with this row.
        /// </summary>
        Device _fieldDeviceForEdit = default(Device);
        public Device DeviceForEdit
        {
            get => _fieldDeviceForEdit;
            set
            {
                if (_fieldDeviceForEdit != value)
                {
                    _fieldDeviceForEdit = value;
                    RaisePropertyChanged(nameof(DeviceForEdit));
                }
            }
        }

        /// <summary>
        /// Setting a different value raises change notification and recomputes HasError. Setting
        /// the same value does nothing.
        /// </summary>
        DeviceEditStatus _fieldStatus = default(DeviceEditStatus);
        public DeviceEditStatus Status
        {
            get => _fieldStatus;
            set
            {
                if (_fieldStatus != value)
                {
                    _fieldStatus = value;
                    RaisePropertyChanged(nameof(Status));
                    OnStatusChanged();
                }
            }
        }
        public NotifyingProperty<bool> IsTaskExecuting { get; }
        public NotifyingProperty<bool> HasError { get; }
        public NotifyingProperty<bool> IsEnabled { get; }
        /// <summary>
        /// Collects the edit copy and the dirty-flag subscription so Dispose releases both.
        /// </summary>
        readonly CompositeDisposable disposables = new CompositeDisposable();

        public DeviceEdit(Device device)
        {
            DeviceOriginal = device;
            DeviceForEdit = device.CopyForEdit();
            DeviceForEdit.AddTo(disposables);
            // When the copy becomes dirty, the row is marked Dirty and checked for applying. A
            // false value leaves Status and IsEnabled untouched.
            DeviceForEdit.IsIpConfigDirty.Subscribe((o, e) =>
            {
                if (DeviceForEdit.IsIpConfigDirty.Value)
                {
                    Status = DeviceEditStatus.Dirty;
                    IsEnabled.Value = true;
                }
            })
                .AddTo(disposables);

            IsTaskExecuting = new NotifyingProperty<bool>(false);
            HasError = new NotifyingProperty<bool>(false);
            IsEnabled = new NotifyingProperty<bool>(false);
        }

        /// <summary>
        /// HasError is true for exactly the seven failure statuses. Any other status, such as
        /// Waiting, Sending or Completed, clears it.
        /// </summary>
        private void OnStatusChanged()
        {
            switch (Status)
            {
                case DeviceEditStatus.ParameterError:
                case DeviceEditStatus.AuthError:
                case DeviceEditStatus.ConnectError:
                case DeviceEditStatus.DeviceError:
                case DeviceEditStatus.CannotTrack:
                case DeviceEditStatus.UnknownError:
                case DeviceEditStatus.SaveError:
                    HasError.Value = true;
                    break;
                default:
                    HasError.Value = false;
                    break;
            }
        }

        /// <summary>
        /// Each early exit and each failure ends in a specific Status rather than an exception. A
        /// successful run ends with Completed and the row unchecked.
        /// </summary>
        public async Task ExecuteAsync()
        {
            if (!IsEnabled.Value)
            {
                Status = DeviceEditStatus.UnknownError;
                return;
            }

            // Validation errors on any of the five edited address fields stop the run before the
            // device is contacted.
            if (DeviceForEdit.IpAddress.HasErrors ||
                DeviceForEdit.SubnetMask.HasErrors ||
                DeviceForEdit.DefaultRouter.HasErrors ||
                DeviceForEdit.PrimaryDns.HasErrors ||
                DeviceForEdit.SecondaryDns.HasErrors)
            {
                Status = DeviceEditStatus.ParameterError;
                return;
            }

            var org = DeviceOriginal;
            if (org == null)
            {
                Status = DeviceEditStatus.UnknownError;
                return;
            }
            // IsTaskExecuting is set inside the try so the finally always resets it, including on
            // the early returns below.
            Status = DeviceEditStatus.CurrentConfigGetting;
            try
            {
                IsTaskExecuting.Value = true;

                // デバイスに通信して現在の設定を取得
                var acquireResult = await ConnectToDeviceAsync(
                    async () =>
                    {
                        try
                        {
                            return await org.RequestSettingsContentWithAuthAsync();
                        }
                        catch (EvvoniaDeviceAccessException ex)
                        {
                            // 認証エラー、デバイス側エラーで切断されていない可能性があるため、IPアドレスを取得して反映する
                            if (ex.Status != DeviceAccessStatus.Disconnected && ex.HttpCode > 0)
                            {
                                await org.AcquireDeviceInfoAsync();
                            }
                            // Rethrown after the refresh so ConnectToDeviceAsync still maps the
                            // exception to an error status.
                            throw;
                        }
                    }
                    );
                // ErrorHandled false means the request finished but reported failure without an
                // exception. No status has been set in that case, so ConnectError is set here.
                if (!acquireResult.Succeeded)
                {
                    if (!acquireResult.ErrorHandled)
                    {
                        Status = DeviceEditStatus.ConnectError;
                    }
                    return;
                }

                // 現在の設定に入力値を反映する
                org.IpAddress.Value = DeviceForEdit.IpAddress.Value;
                org.SubnetMask.Value = DeviceForEdit.SubnetMask.Value;
                org.DefaultRouter.Value = DeviceForEdit.DefaultRouter.Value;
                org.PrimaryDns.Value = DeviceForEdit.PrimaryDns.Value;
                org.SecondaryDns.Value = DeviceForEdit.SecondaryDns.Value;
                // Any mode other than Static is sent as Dhcp.
                org.IpConfig = DeviceForEdit.IpConfig == IpConfigMode.Static ? IpConfigMode.Static : IpConfigMode.Dhcp;

                // 送信
                Status = DeviceEditStatus.Sending;
                {
                    // The progress callback moves the row to Renewing during the send.
                    var context = new Device.SendIpConfigContext()
                    {
                        ProgressCallback = _ => Status = DeviceEditStatus.Renewing
                    };
                    var sendResult = await ConnectToDeviceAsync(() => org.SendAndReloadIpConfigWithAuthAsync(context));
                    if (!sendResult.Succeeded)
                    {
                        if (!sendResult.ErrorHandled)
                        {
                            Status = DeviceEditStatus.SaveError;
                        }
                        return;
                    }

                    // The dirty flag is cleared only after a successful reload. Without a reload
                    // the row still completes, but the copy stays dirty.
                    if (context.ReloadResult)
                    {
                        if (context.IsDeviceChanged && context.NextDevice != null)
                        {
                            DeviceOriginal = context.NextDevice;
                        }
                        DeviceForEdit.IsIpConfigDirty.Value = false;
                    }
                }

                // The row is unchecked so a later apply skips it until it is edited again.
                IsEnabled.Value = false;
                Status = DeviceEditStatus.Completed;
            }
            finally
            {
                IsTaskExecuting.Value = false;
            }
        }

        static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Succeeded=true only on success. ErrorHandled tells the caller whether Status was already
        /// set.
        /// </summary>
        struct TaskResult
        {
            public bool Succeeded { get; }
            public bool ErrorHandled { get; }
            public TaskResult(bool succeeded, bool errorHandled)
            {
                Succeeded = succeeded;
                ErrorHandled = errorHandled;
            }
        }
        /// <summary>
        /// Runs one device request and maps the outcome. A clean but unsuccessful response gives
        /// (false, false). Success gives (true, true). Any caught exception sets Status and gives
        /// (false, true).
        /// </summary>
        async Task<TaskResult> ConnectToDeviceAsync(Func<Task<Device.DeviceRequestResult>> action)
        {
            try
            {
                var result = await action();
                // Both the login and the operation itself must report success.
                if (!result.Login || !result.Result)
                {
                    return new TaskResult(false, false);
                }
                return new TaskResult(true, true);
            }
            catch (EvvoniaDeviceAccessException ex)
            {
                logger.Error(ex);
                switch (ex.Status)
                {
                    case DeviceAccessStatus.Unauthorized:
                    case DeviceAccessStatus.NoPermission:
                    case DeviceAccessStatus.LoginError:
                    case DeviceAccessStatus.ServerError:
                        Status = DeviceEditStatus.AuthError;
                        break;
                    case DeviceAccessStatus.Disconnected:
                        Status = DeviceEditStatus.ConnectError;
                        break;
                    case DeviceAccessStatus.DeviceError:
                        // A device-side error with HTTP 400 is treated as rejected parameters, for
                        // example an invalid address. Other HTTP codes count as a general device
                        // error.
                        if (ex.HttpCode == 400)
                            Status = DeviceEditStatus.ParameterError;
                        else
                            Status = DeviceEditStatus.DeviceError;
                        break;
                    case DeviceAccessStatus.DeviceMismatch:
                    case DeviceAccessStatus.UnexpectedFormat:
                        Status = DeviceEditStatus.DeviceError;
                        break;
                    case DeviceAccessStatus.CannotTrack:
                        Status = DeviceEditStatus.CannotTrack;
                        break;
                    default:
                        Status = DeviceEditStatus.UnknownError;
                        break;
                }
            }
            catch (ArgumentException)
            {
                // Argument errors are mapped to ParameterError without being logged.
                Status = DeviceEditStatus.ParameterError;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                Status = DeviceEditStatus.UnknownError;
            }
            // Reached only from the catch blocks, after Status has already been set.
            return new TaskResult(false, true);
        }

        public void Dispose()
        {
            disposables.Dispose();
        }
    }
}
