/*
 * Models one gateway device reached at one address. Info and license reads go to the device
 * without credentials. Settings, log, reboot and token requests follow a fixed order: confirm the
 * serial at the address, fetch a Basic-auth credential from the account's API, then call the
 * device. SendAsync, EnsureDeviceSuccess, ParseAsync and RequestCredentialAsync turn network,
 * timeout, status and format failures into EvvoniaDeviceAccessException with a DeviceAccessStatus.
 * IpConfig and the five address values set IsIpConfigDirty on change, and a load clears it.
 * Sending static settings over the LAN can move the device, so it is polled at the new address and
 * a new Device is handed back through the context.
 */
namespace EvmeRen.Models
{
    using EvmeRen.Utils;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;
    using System.Threading.Tasks;
    /// <summary>
    /// Evvonia Gateway デバイス。
    /// デバイスの認証情報はクラウドから取得し、デバイスへの要求は HTTP Basic 認証で送る。
    /// </summary>
    public class Device : NotificationBase, IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Per-request limit used by SendAsync when no other is given, and by the credential fetch.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Used only by the log download, which passes it through RequestWithAuthAsync to
        /// SendAsync.
        /// </summary>
        private static readonly TimeSpan LogRequestTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// TrackAsync makes at most one attempt per interval, and each attempt can take up to
        /// RequestTimeout. Because the deadline is checked only after a failed attempt, the last
        /// attempt can end past 60 seconds.
        /// </summary>
        private static readonly TimeSpan TrackInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan TrackTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Login is false when the device refused the credential; both are true on success.
        /// </summary>
        public class DeviceRequestResult
        {
            public bool Login { get; set; }
            public bool Result { get; set; }
        }

        /// <summary>
        /// Carries results of SendAndReloadIpConfigWithAuthAsync beyond its return value; the
        /// caller creates it and reads it afterwards.
        /// </summary>
        public class SendIpConfigContext
        {
            /// <summary>
            /// Called after the settings are sent, with the address the device is then waited for.
            /// </summary>
            public Action<string> ProgressCallback { get; set; }
            /// <summary>
            /// Set true only when the device was followed to another address. NextDevice then holds
            /// the Device to use from then on, and this instance has been disconnected.
            /// </summary>
            public bool IsDeviceChanged { get; set; }
            public Device NextDevice { get; set; }
            /// <summary>
            /// True only when the reload at the tracked address returned both Login and Result. A
            /// device access failure during the reload sets it false instead of throwing.
            /// </summary>
            public bool ReloadResult { get; set; }
        }

        public class RequestDeviceLogContext
        {
            /// <summary>
            /// Supplied by the caller. File.Create replaces any existing file, and the file is
            /// written only after a 2xx answer.
            /// </summary>
            public string DownloadFilePath { get; set; }
            /// <summary>
            /// Taken from the Content-Disposition header with quotes trimmed; null when the header
            /// or its file name is absent.
            /// </summary>
            public string FileName { get; set; }
            public bool Result { get; set; }
        }

        /// <summary>
        /// Supplies the account URL builder and the HttpClient used to fetch device credentials.
        /// </summary>
        private readonly CoreModel core;

        /// <summary>
        /// Fixed for this instance, so a device that moves to another address is represented by a
        /// new Device.
        /// </summary>
        public string AccessAddress { get; }

        public DeviceAccessMode AccessMode { get; }

        /// <summary>
        /// Empty until learned. Once it is set, LearnSerialAsync rejects a device that reports
        /// another serial.
        /// </summary>
        public NotifyingProperty<string> DeviceSerial { get; } = new NotifyingProperty<string>("");

        public NotifyingProperty<string> DeviceVersion { get; } = new NotifyingProperty<string>("");

        /// <summary>
        /// Set true only after network settings were read from the device; Disconnect sets it back
        /// to false.
        /// </summary>
        public bool IsConnected { get; private set; }

        private IpConfigMode _fieldIpConfig = IpConfigMode.Dhcp;
        public IpConfigMode IpConfig
        {
            get { return this._fieldIpConfig; }
            set
            {
                // Assigning the current mode raises no change and leaves the dirty flag untouched.
                if (this._fieldIpConfig != value)
                {
                    this._fieldIpConfig = value;
                    this.RaisePropertyChanged(nameof(IpConfig));
                    this.IsIpConfigDirty.Value = true;
                }
            }
        }

        /// <summary>
        /// These start empty and hold the validation errors that SendAndReloadIpConfigWithAuthAsync
        /// checks before sending anything.
        /// </summary>
        public NotifyingPropertyWithValidation<string> IpAddress { get; }
        public NotifyingPropertyWithValidation<string> SubnetMask { get; }
        public NotifyingPropertyWithValidation<string> DefaultRouter { get; }
        public NotifyingPropertyWithValidation<string> PrimaryDns { get; }
        public NotifyingPropertyWithValidation<string> SecondaryDns { get; }

        /// <summary>
        /// Set when IpConfig or one of the five values changes, cleared after a load.
        /// </summary>
        public NotifyingProperty<bool> IsIpConfigDirty { get; } = new NotifyingProperty<bool>(false);

        /// <summary>
        /// A null serial is stored as empty, which lets the first LearnSerialAsync accept any
        /// device. The values are built through CreateValue, so the dirty hook exists before
        /// anything is assigned.
        /// </summary>
        private Device(CoreModel core, string address, DeviceAccessMode mode, string serial)
        {
            this.core = core;
            this.AccessAddress = address;
            this.AccessMode = mode;
            this.DeviceSerial.Value = serial ?? "";
            this.IpAddress = this.CreateValue(ValidateIpAddress);
            this.SubnetMask = this.CreateValue(ValidateSubnetMask);
            this.DefaultRouter = this.CreateValue(ValidateOptionalAddress);
            this.PrimaryDns = this.CreateValue(ValidateOptionalAddress);
            this.SecondaryDns = this.CreateValue(ValidateOptionalAddress);
        }

        public static Device CreateFromIpAddress(CoreModel core, string address, DeviceAccessMode mode, string serial)
        {
            return new Device(core, address, mode, serial);
        }

        /// <summary>
        /// The address comes from the UsbDeviceAddress setting, and the serial is empty until the
        /// device answers.
        /// </summary>
        public static Device CreateUsbConnected(CoreModel core)
        {
            return new Device(core, Properties.Settings.Default.UsbDeviceAddress, DeviceAccessMode.Usb, "");
        }

        /// <summary>
        /// Any PropertyChanged of the wrapped value marks the device dirty, including assignments
        /// made while loading. Loaders therefore clear the flag after they finish.
        /// </summary>
        private NotifyingPropertyWithValidation<string> CreateValue(Func<string, IEnumerable<string>> validate)
        {
            var value = new NotifyingPropertyWithValidation<string>("", validate);
            value.PropertyChanged += (o, e) => this.IsIpConfigDirty.Value = true;
            return value;
        }

        /// <summary>
        /// Yields one message unless the text parses as IPv4 and IpAddressHelper.IsAllSame rejects
        /// nothing; null is checked as empty text.
        /// </summary>
        private static IEnumerable<string> ValidateIpAddress(string value)
        {
            if (!IpAddressHelper.IsValidIpAddress(value ?? "", out var address)
                || address.AddressFamily != AddressFamily.InterNetwork || IpAddressHelper.IsAllSame(address))
            {
                yield return "IPアドレスの形式が正しくありません。";
            }
        }

        /// <summary>
        /// Accepts only an IPv4 address that IpAddressHelper.IsValidSubnetMask also accepts;
        /// otherwise it yields one message.
        /// </summary>
        private static IEnumerable<string> ValidateSubnetMask(string value)
        {
            if (!IpAddressHelper.IsValidIpAddress(value ?? "", out var address)
                || address.AddressFamily != AddressFamily.InterNetwork || !IpAddressHelper.IsValidSubnetMask(address))
            {
                yield return "サブネットマスクの形式が正しくありません。";
            }
        }

        /// <summary>
        /// Blank text is valid, so the router and both DNS values may stay empty; any other text
        /// must parse as an address of either family.
        /// </summary>
        private static IEnumerable<string> ValidateOptionalAddress(string value)
        {
            if (!value.IsNullOrWhiteSpace() && !IpAddressHelper.IsValidIpAddress(value, out _))
            {
                yield return "アドレスの形式が正しくありません。";
            }
        }

        /// <summary>
        /// Makes an independent copy for editing, so edits leave the original untouched. The dirty
        /// flag is cleared last because copying the values marked the copy dirty.
        /// </summary>
        public Device CopyForEdit()
        {
            var copy = new Device(this.core, this.AccessAddress, this.AccessMode, this.DeviceSerial.Value);
            copy.DeviceVersion.Value = this.DeviceVersion.Value;
            copy.IpConfig = this.IpConfig;
            copy.IpAddress.Value = this.IpAddress.Value;
            copy.SubnetMask.Value = this.SubnetMask.Value;
            copy.DefaultRouter.Value = this.DefaultRouter.Value;
            copy.PrimaryDns.Value = this.PrimaryDns.Value;
            copy.SecondaryDns.Value = this.SecondaryDns.Value;
            copy.IsIpConfigDirty.Value = false;
            return copy;
        }

        /// <summary>
        /// Only clears IsConnected; no other state changes.
        /// </summary>
        public void Disconnect()
        {
            this.IsConnected = false;
        }

        public void Dispose()
        {
            this.Disconnect();
        }

        private Uri CreateDeviceUri(string path)
        {
            return new Uri(new HttpRequests.CameraUrlBuilder(this.AccessAddress).Path(path).Build());
        }

        /// <summary>
        /// HttpCode is 0 when no HTTP status applies, such as a timeout or a serial mismatch.
        /// </summary>
        private static EvvoniaDeviceAccessException CreateError(DeviceAccessStatus status, int httpCode, Exception inner = null)
        {
            return new EvvoniaDeviceAccessException("デバイスへのアクセスに失敗しました。", inner)
            {
                Status = status,
                HttpCode = httpCode,
            };
        }

        /// <summary>
        /// No connection becomes Disconnected, and no answer within the timeout (10 seconds unless
        /// another is given) Timeout.
        /// </summary>
        private static async Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> send, TimeSpan? timeout = null)
        {
            try
            {
                // Exception types other than the three caught below pass through unchanged.
                return await send().Timeout(timeout ?? RequestTimeout);
            }
            catch (TimeoutException e)
            {
                throw CreateError(DeviceAccessStatus.Timeout, 0, e);
            }
            catch (Exception e) when (e is HttpRequestException || e is WebException || e is SocketException)
            {
                throw CreateError(DeviceAccessStatus.Disconnected, 0, e);
            }
        }

        /// <summary>
        /// Any non-2xx answer becomes DeviceError with its code; for example, 500 gives HttpCode
        /// 500. RequestWithAuthAsync handles 401 before calling this.
        /// </summary>
        private static void EnsureDeviceSuccess(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw CreateError(DeviceAccessStatus.DeviceError, (int)response.StatusCode);
            }
        }

        /// <summary>
        /// A null result is treated like a parse failure, so callers never receive null. Both cases
        /// become UnexpectedFormat with the response's status code.
        /// </summary>
        private static async Task<T> ParseAsync<T>(HttpResponseMessage response)
        {
            try
            {
                var result = await HttpRequests.ParseJsonResponse<T>(response);
                if (result == null)
                {
                    throw new SerializationException();
                }
                return result;
            }
            catch (SerializationException e)
            {
                throw CreateError(DeviceAccessStatus.UnexpectedFormat, (int)response.StatusCode, e);
            }
        }

        /// <summary>
        /// Uses the DataContract member names, such as ip_address, and sends the text as UTF-8
        /// JSON.
        /// </summary>
        private static HttpContent CreateJsonContent<T>(T body)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, body);
                return new StringContent(Encoding.UTF8.GetString(stream.ToArray()), Encoding.UTF8, "application/json");
            }
        }

        /// <summary>
        /// Unauthenticated GET of /api/info. The response is disposed once it has been parsed.
        /// </summary>
        private async Task<DeviceInfoResponse> RequestDeviceInfoAsync()
        {
            using (var response = await SendAsync(() => HttpRequests.GetAsync(this.CreateDeviceUri("/api/info").ToString())))
            {
                EnsureDeviceSuccess(response);
                return await ParseAsync<DeviceInfoResponse>(response);
            }
        }

        /// <summary>
        /// Learns the serial of the device at this address; a device with another serial than the
        /// known one is DeviceMismatch.
        /// </summary>
        private async Task LearnSerialAsync()
        {
            var info = await this.RequestDeviceInfoAsync();
            // Example: known serial "A" and reply "B" throw DeviceMismatch and update nothing.
            // With a blank known serial, any reply is taken, and a null serial is stored as empty.
            if (!this.DeviceSerial.Value.IsNullOrWhiteSpace() && this.DeviceSerial.Value != info.Serial)
            {
                throw CreateError(DeviceAccessStatus.DeviceMismatch, 0);
            }
            this.DeviceSerial.Value = info.Serial ?? "";
            this.DeviceVersion.Value = info.Version ?? "";
        }

        /// <summary>
        /// Best effort: every failure is logged and swallowed, leaving the values as they were.
        /// Unlike LearnSerialAsync it does not compare serials, and setting IpAddress marks
        /// IsIpConfigDirty.
        /// </summary>
        public async Task AcquireDeviceInfoAsync()
        {
            try
            {
                var info = await this.RequestDeviceInfoAsync();
                this.DeviceSerial.Value = info.Serial ?? "";
                this.DeviceVersion.Value = info.Version ?? "";
                this.IpAddress.Value = info.IpAddress ?? "";
            }
            catch (Exception e)
            {
                logger.Warn(e, $"device info not acquired: {this.AccessAddress}");
            }
        }

        private async Task<DeviceCredentialResponse> RequestCredentialAsync()
        {
            // The serial goes into the query string. It must already be learned, which is why
            // RequestWithAuthAsync calls LearnSerialAsync first.
            var url = this.core.Account.CreateApiUrlBuilder()
                .Path(@"/api/device/credential")
                .AppendParameter("serial", this.DeviceSerial.Value)
                .Build();
            HttpResponseMessage response;
            try
            {
                // Any failure to get a response, including a timeout, is reported as ServerError
                // with code 0.
                response = await this.core.HttpClient.GetAsync(url).Timeout(RequestTimeout);
            }
            catch (Exception e)
            {
                throw CreateError(DeviceAccessStatus.ServerError, 0, e);
            }
            using (response)
            {
                // Maps 401 to Unauthorized, 403 to NoPermission and 400 to LoginError. Any other
                // non-OK code, including other 2xx codes, becomes ServerError with that code.
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        return await ParseAsync<DeviceCredentialResponse>(response);
                    case HttpStatusCode.Unauthorized:
                        throw CreateError(DeviceAccessStatus.Unauthorized, 401);
                    case HttpStatusCode.Forbidden:
                        throw CreateError(DeviceAccessStatus.NoPermission, 403);
                    case HttpStatusCode.BadRequest:
                        throw CreateError(DeviceAccessStatus.LoginError, 400);
                    default:
                        throw CreateError(DeviceAccessStatus.ServerError, (int)response.StatusCode);
                }
            }
        }

        /// <summary>
        /// Learns the serial, gets the device credential from the cloud and sends the request with
        /// it; onSuccess reads a 2xx answer.
        /// </summary>
        private async Task<DeviceRequestResult> RequestWithAuthAsync(
            Func<DeviceCredentialResponse, Task<HttpResponseMessage>> send, Func<HttpResponseMessage, Task> onSuccess,
            TimeSpan? timeout = null)
        {
            // The serial is confirmed first, so a mismatched device aborts before any credential
            // is fetched or request is sent.
            await this.LearnSerialAsync();
            var credential = await this.RequestCredentialAsync();
            using (var response = await SendAsync(() => send(credential), timeout))
            {
                // The device's 401 means it refused the credential. This is returned as a result,
                // while any other non-2xx answer throws.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new DeviceRequestResult { Login = false, Result = false };
                }
                EnsureDeviceSuccess(response);
                await onSuccess(response);
            }
            // The response is disposed before this point, so onSuccess must read everything it
            // needs from the body itself.
            return new DeviceRequestResult { Login = true, Result = true };
        }

        public Task<DeviceRequestResult> RequestSettingsContentWithAuthAsync()
        {
            return this.RequestWithAuthAsync(
                c => HttpRequests.GetAsync(this.CreateDeviceUri("/api/network"), c.User, c.Password),
                async response =>
                {
                    var settings = await ParseAsync<NetworkSettingsContent>(response);
                    // Any ip_config other than "static", including null, is read as DHCP.
                    this.IpConfig = settings.IpConfig == "static" ? IpConfigMode.Static : IpConfigMode.Dhcp;
                    this.IpAddress.Value = settings.IpAddress ?? "";
                    this.SubnetMask.Value = settings.SubnetMask ?? "";
                    this.DefaultRouter.Value = settings.DefaultRouter ?? "";
                    this.PrimaryDns.Value = settings.PrimaryDns ?? "";
                    this.SecondaryDns.Value = settings.SecondaryDns ?? "";
                    // Cleared after all six assignments, because each of them marked the device
                    // dirty.
                    this.IsIpConfigDirty.Value = false;
                    this.IsConnected = true;
                });
        }

        /// <summary>
        /// Sends the network settings, follows the device to the address it will have, and
        /// reloads its settings there.
        /// </summary>
        public async Task<DeviceRequestResult> SendAndReloadIpConfigWithAuthAsync(SendIpConfigContext context)
        {
            // All five values are checked whatever the mode. The first one with errors throws
            // ArgumentException named after it, and nothing is sent.
            var fields = new[]
            {
                (nameof(IpAddress), this.IpAddress), (nameof(SubnetMask), this.SubnetMask), (nameof(DefaultRouter), this.DefaultRouter),
                (nameof(PrimaryDns), this.PrimaryDns), (nameof(SecondaryDns), this.SecondaryDns),
            };
            foreach (var (name, field) in fields)
            {
                if (field.HasErrors)
                {
                    throw new ArgumentException(string.Join(" ", field.GetErrorsG(name)), name);
                }
            }
            var body = new NetworkSettingsContent
            {
                IpConfig = this.IpConfig == IpConfigMode.Static ? "static" : "dhcp",
                IpAddress = this.IpAddress.Value,
                SubnetMask = this.SubnetMask.Value,
                DefaultRouter = this.DefaultRouter.Value,
                PrimaryDns = this.PrimaryDns.Value,
                SecondaryDns = this.SecondaryDns.Value,
            };
            var result = await this.RequestWithAuthAsync(
                c => HttpRequests.PutAsync(this.CreateDeviceUri("/api/network"), CreateJsonContent(body), c.User, c.Password),
                _ => Task.CompletedTask);
            // A device 401 ends the call here, before any tracking or reload.
            if (!result.Login)
            {
                return result;
            }

            // Over USB the device keeps its address; over the LAN a static address moves it.
            var nextAddress = this.IpConfig == IpConfigMode.Static && this.AccessMode != DeviceAccessMode.Usb
                ? this.IpAddress.Value : this.AccessAddress;
            // Invoked before tracking starts, so the caller learns the target address while the
            // wait runs.
            context.ProgressCallback?.Invoke(nextAddress);
            var next = nextAddress == this.AccessAddress
                ? this : CreateFromIpAddress(this.core, nextAddress, this.AccessMode, this.DeviceSerial.Value);
            // A CannotTrack or DeviceMismatch from tracking escapes uncaught. In that case the
            // context is unchanged, and this device is not disconnected.
            await next.TrackAsync();
            if (next != this)
            {
                this.Disconnect();
                context.IsDeviceChanged = true;
                context.NextDevice = next;
            }
            try
            {
                // Only EvvoniaDeviceAccessException from the reload is caught and turned into
                // ReloadResult false.
                var reload = await next.RequestSettingsContentWithAuthAsync();
                context.ReloadResult = reload.Login && reload.Result;
            }
            catch (EvvoniaDeviceAccessException e)
            {
                logger.Error(e);
                context.ReloadResult = false;
            }
            // Returns the send result; the reload outcome is reported only through the context.
            return result;
        }

        /// <summary>
        /// Polls the device's info every 2 seconds for 60 seconds until it answers.
        /// </summary>
        private async Task TrackAsync()
        {
            var deadline = DateTime.Now + TrackTimeout;
            while (true)
            {
                // The delay comes before every attempt, so the first check happens one interval
                // after the call.
                await Task.Delay(TrackInterval);
                try
                {
                    await this.LearnSerialAsync();
                    return;
                }
                catch (EvvoniaDeviceAccessException e) when (e.Status == DeviceAccessStatus.Disconnected
                    || e.Status == DeviceAccessStatus.Timeout || e.Status == DeviceAccessStatus.DeviceError)
                {
                    if (DateTime.Now >= deadline)
                    {
                        throw CreateError(DeviceAccessStatus.CannotTrack, 0, e);
                    }
                }
            }
        }

        public Task<DeviceRequestResult> RequestDeviceLogWithAuthAsync(RequestDeviceLogContext context)
        {
            return this.RequestWithAuthAsync(
                c => HttpRequests.GetAsync(this.CreateDeviceUri("/api/log"), c.User, c.Password),
                async response =>
                {
                    // Streams the body straight into the file, so the log is never held in memory
                    // as a whole.
                    using (var file = File.Create(context.DownloadFilePath))
                    {
                        await response.Content.CopyToAsync(file);
                    }
                    context.FileName = response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
                    // Set only after the file was written; a refused credential leaves it
                    // unchanged.
                    context.Result = true;
                },
                LogRequestTimeout);
        }

        /// <summary>
        /// POST with an empty body; any 2xx answer counts as success.
        /// </summary>
        public Task<DeviceRequestResult> RequestRebootWithAuthAsync()
        {
            return this.RequestWithAuthAsync(
                c => HttpRequests.PostAsync(this.CreateDeviceUri("/api/reboot"), new StringContent(""), c.User, c.Password),
                _ => Task.CompletedTask);
        }

        /// <summary>
        /// The token is sent as a JSON object with a single token member.
        /// </summary>
        public Task<DeviceRequestResult> SendDeviceTokenWithAuthAsync(string token)
        {
            return this.RequestWithAuthAsync(
                c => HttpRequests.PostAsync(this.CreateDeviceUri("/api/token"),
                    CreateJsonContent(new DeviceTokenRequest { Token = token }), c.User, c.Password),
                _ => Task.CompletedTask);
        }

        /// <summary>
        /// Unauthenticated GET that returns the body as raw text, without parsing it.
        /// </summary>
        public async Task<string> RequestLicenseAsync()
        {
            using (var response = await SendAsync(() => HttpRequests.GetAsync(this.CreateDeviceUri("/api/license").ToString())))
            {
                EnsureDeviceSuccess(response);
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}
