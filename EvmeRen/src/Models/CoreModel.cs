/*
 * Holds the state shared across the screens: the account, a lazily created HttpClient, saved
 * settings and the devices found by network search. The constructor forces TLS 1.2 for the whole
 * process and then passes itself to Account, so the account and the devices created here reach
 * HttpClient and ApiHost through this instance. SearchDevicesAsync fills SearchedDevices on the
 * dispatcher thread. Logout disconnects those devices before it logs the account out, and Dispose
 * releases the HttpClient only if one was created.
 */
namespace EvmeRen.Models
{
    using EvmeRen.Utils;
    using NLog;
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Windows.Threading;
    /// <summary>
    /// コアとなるロジックを処理するメインクラス。
    /// 画面（ViewModel）からは基本このクラスのみ参照する。
    /// 設定やライフサイクルを管理する。
    /// </summary>
    public class CoreModel : IDisposable
    {
        public Account Account { get; }

        /// <summary>
        /// Lazy, so no HttpClient exists until HttpClient is first read; Dispose checks
        /// IsValueCreated so that it does not create a client only to dispose of it.
        /// </summary>
        private readonly Lazy<HttpClient> httpClient = null;

        public HttpClient HttpClient => this.httpClient.Value;

        public string ApiHost => Properties.Settings.Default.ApiHost;

        private readonly DeviceSearch deviceSearch = new DeviceSearch();

        public ObservableCollection<DeviceAccess> SearchedDevices { get; } = new ObservableCollection<DeviceAccess>();

        public CoreModel()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            this.httpClient = new Lazy<HttpClient>();
            this.Account = new Account(this);
        }

        public void LoadSettings()
        {
            this.Account.MailAddress = Properties.Settings.Default.MailAddress;
        }

        public void SaveSettings()
        {
            Properties.Settings.Default.MailAddress = this.Account.MailAddress;
            Properties.Settings.Default.Save();
        }

        public Device CreateDeviceFromIpAddress(
            string address)
        {
            return Device.CreateFromIpAddress(this, address, DeviceAccessMode.None, "");
        }

        public Device CreateDeviceFromIpAddress(
            string address, DeviceAccessMode mode, string serial)
        {
            return Device.CreateFromIpAddress(this, address, mode , serial);
        }

        public Device CreateDeviceUsbConnected()
        {
            return Device.CreateUsbConnected(this);
        }

        public async Task SearchDevicesAsync(Dispatcher dispatcher, Action<int> onProgress)
        {
            // Cleared first so that devices from an earlier search don't stay in the list.
            this.SearchedDevices.Clear();

            await this.deviceSearch.DiscoverAsync(this, onProgress, d =>
            {
                if (d != null && d.Device != null && dispatcher != null)
                {
                    dispatcher.Invoke(() =>
                    {
                        // This runs on the dispatcher thread, so the duplicate check and the Add
                        // happen one result at a time. A device whose AccessAddress is already
                        // listed is skipped, and results that arrive when no dispatcher was given
                        // are dropped.
                        if (!this.SearchedDevices.Any(x => x?.Device?.AccessAddress == d.Device.AccessAddress))
                        {
                            this.SearchedDevices.Add(d);
                        }
                    });
                }
            }, TimeSpan.FromSeconds(5));
        }

        public void Logout()
        {
            foreach (var d in this.SearchedDevices)
            {
                d.Device?.Disconnect();
            }

            this.Account.Logout();
        }

        public string GetLogFilePath()
        {
            var fileTarget = LogManager.Configuration.FindTargetByName<NLog.Targets.FileTarget>("main");
            if (fileTarget != null)
            {
                var logEventInfo = new NLog.LogEventInfo { TimeStamp = DateTime.Now };
                return fileTarget.FileName.Render(logEventInfo);
            }

            // Returns null when no file target named "main" is configured.
            return null;
        }

        #region IDisposable Support

        public void Dispose()
        {
            if (this.httpClient.IsValueCreated)
            {
                this.httpClient.Value.Dispose();
            }
        }
        #endregion
    }
}
