/*
 * Exercises a device model against the stub gateways: loading settings, saving IP configuration,
 * downloading the log, reboot and token calls, the licence page and access failures. Every test
 * except the licence one signs in with StubFixture.LoginAsync and then builds a device for a stub
 * address. StubDevice reads the server's own record so that tests can check what reached the
 * gateway. Because the server lives across tests, the reboot test compares against a count read
 * beforehand.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Models;
using Xunit;

namespace EvmeRen.Tests
{
    [Collection("stub")]
    public class DeviceTests
    {
        private readonly StubFixture stub;

        public DeviceTests(StubFixture stub)
        {
            this.stub = stub;
        }

        /// <summary>
        /// Finds the stub's record by serial; Single throws if that serial is missing or listed
        /// twice.
        /// </summary>
        private EvvoniaStub.GatewayDevice StubDevice(string serial) => stub.Server.Devices.Single(d => d.Serial == serial);

        [Fact]
        public async Task ConnectLoadsTheDeviceSettings()
        {
            var core = await StubFixture.LoginAsync();
            var device = core.CreateDeviceFromIpAddress("127.0.0.2");

            var result = await device.RequestSettingsContentWithAuthAsync();

            Assert.True(result.Login && result.Result);
            Assert.True(device.IsConnected);
            Assert.False(device.IsIpConfigDirty.Value);
            Assert.Equal("SN001", device.DeviceSerial.Value);
            Assert.Equal(IpConfigMode.Dhcp, device.IpConfig);
            Assert.Equal("127.0.0.2", device.IpAddress.Value);
            Assert.Equal("255.0.0.0", device.SubnetMask.Value);
        }

        [Fact]
        public async Task SavingAStaticAddressFollowsTheDeviceToIt()
        {
            var core = await StubFixture.LoginAsync();
            // Passing the serial pins the device to SN002; the IpManual mode is expected to carry
            // over to the device found at the new address.
            var device = core.CreateDeviceFromIpAddress("127.0.0.3", DeviceAccessMode.IpManual, "SN002");
            await device.RequestSettingsContentWithAuthAsync();
            device.IpConfig = IpConfigMode.Static;
            device.IpAddress.Value = "127.0.0.13";
            device.PrimaryDns.Value = "127.0.0.53";
            string waitedFor = null;
            // ProgressCallback is given the address being waited on; capturing it shows that the
            // save waited for 127.0.0.13.
            var context = new Device.SendIpConfigContext { ProgressCallback = a => waitedFor = a };

            var result = await device.SendAndReloadIpConfigWithAuthAsync(context);

            Assert.True(result.Login && result.Result);
            Assert.Equal("127.0.0.13", waitedFor);
            Assert.True(context.IsDeviceChanged && context.ReloadResult);
            Assert.Equal("127.0.0.13", context.NextDevice.AccessAddress);
            Assert.Equal(DeviceAccessMode.IpManual, context.NextDevice.AccessMode);
            Assert.Equal(IpConfigMode.Static, context.NextDevice.IpConfig);
            Assert.Equal("127.0.0.53", context.NextDevice.PrimaryDns.Value);
            Assert.True(context.NextDevice.IsConnected);
            // After the move, the old object is no longer connected and context.NextDevice is the
            // live device at 127.0.0.13.
            Assert.False(device.IsConnected);
            Assert.Equal("127.0.0.13", StubDevice("SN002").Address);
        }

        [Fact]
        public async Task SavingDhcpReloadsAtTheSameAddress()
        {
            var core = await StubFixture.LoginAsync();
            var device = core.CreateDeviceFromIpAddress("127.0.0.2");
            await device.RequestSettingsContentWithAuthAsync();
            device.SecondaryDns.Value = "127.0.0.54";
            // Changing only the secondary DNS under DHCP keeps the address, so no new device is
            // made and NextDevice stays null.
            var context = new Device.SendIpConfigContext();

            await device.SendAndReloadIpConfigWithAuthAsync(context);

            Assert.True(context.ReloadResult);
            Assert.False(context.IsDeviceChanged);
            Assert.Null(context.NextDevice);
            Assert.False(device.IsIpConfigDirty.Value);
            Assert.Equal("127.0.0.54", StubDevice("SN001").SecondaryDns);
        }

        [Fact]
        public async Task AValueWithErrorsIsRefusedBeforeSending()
        {
            var core = await StubFixture.LoginAsync();
            var device = core.CreateDeviceFromIpAddress("127.0.0.2");
            await device.RequestSettingsContentWithAuthAsync();
            // This mask has non-contiguous one bits, so the send is refused before reaching the
            // gateway and ParamName names the field.
            device.SubnetMask.Value = "255.0.255.0";

            var e = await Assert.ThrowsAsync<ArgumentException>(() => device.SendAndReloadIpConfigWithAuthAsync(new Device.SendIpConfigContext()));

            Assert.Equal(nameof(Device.SubnetMask), e.ParamName);
        }

        [Fact]
        public async Task TheLogIsDownloadedUnderTheDeviceFileName()
        {
            var core = await StubFixture.LoginAsync();
            var device = core.CreateDeviceFromIpAddress("127.0.0.2");
            // GetTempFileName creates an empty file to download into; the test deletes it at the
            // end.
            var context = new Device.RequestDeviceLogContext { DownloadFilePath = Path.GetTempFileName() };

            var result = await device.RequestDeviceLogWithAuthAsync(context);

            Assert.True(result.Result && context.Result);
            // FileName is the name the device gives, gwlog_ plus the serial, separate from
            // DownloadFilePath where the content is written.
            Assert.Equal("gwlog_SN001.log", context.FileName);
            Assert.Contains("SN001", File.ReadAllText(context.DownloadFilePath));
            File.Delete(context.DownloadFilePath);
        }

        [Fact]
        public async Task RebootAndTokenReachTheDeviceAndABlankTokenIsADeviceError()
        {
            var core = await StubFixture.LoginAsync();
            var device = core.CreateDeviceFromIpAddress("127.0.0.2");
            // Counting first and expecting one more afterwards keeps the check true however often
            // other tests rebooted SN001.
            var reboots = StubDevice("SN001").RebootCount;

            Assert.True((await device.RequestRebootWithAuthAsync()).Result);
            Assert.True((await device.SendDeviceTokenWithAuthAsync("device-token-1")).Result);
            // A token of one space is rejected by the gateway with HTTP 400, which surfaces as
            // DeviceError.
            var e = await Assert.ThrowsAsync<EvvoniaDeviceAccessException>(() => device.SendDeviceTokenWithAuthAsync(" "));

            Assert.Equal(reboots + 1, StubDevice("SN001").RebootCount);
            Assert.Equal("device-token-1", StubDevice("SN001").Token);
            Assert.Equal(DeviceAccessStatus.DeviceError, e.Status);
            Assert.Equal(400, e.HttpCode);
        }

        [Fact]
        public async Task TheLicenceHtmlComesBackWithoutSignIn()
        {
            // No login here: the licence is fetched with a fresh, signed-out CoreModel.
            var device = new CoreModel().CreateDeviceFromIpAddress("127.0.0.2");

            Assert.Contains("SN001", await device.RequestLicenseAsync());
        }

        [Theory]
        [InlineData("127.0.0.99", "", DeviceAccessStatus.Disconnected)]
        [InlineData("127.0.0.9", "", DeviceAccessStatus.NoPermission)]
        [InlineData("127.0.0.2", "SN002", DeviceAccessStatus.DeviceMismatch)]
        public async Task AccessFailuresCarryTheirStatus(string address, string serial, DeviceAccessStatus status)
        {
            var core = await StubFixture.LoginAsync();
            var device = core.CreateDeviceFromIpAddress(address, DeviceAccessMode.IpManual, serial);

            var e = await Assert.ThrowsAsync<EvvoniaDeviceAccessException>(() => device.RequestSettingsContentWithAuthAsync());

            Assert.Equal(status, e.Status);
            Assert.False(device.IsConnected);
        }

        [Fact]
        public async Task ASignedOutAccountIsUnauthorized()
        {
            var core = await StubFixture.LoginAsync();
            // Signing out after a good login leaves the model without a session, so the later
            // request fails as Unauthorized.
            core.Logout();
            var device = core.CreateDeviceFromIpAddress("127.0.0.2");

            var e = await Assert.ThrowsAsync<EvvoniaDeviceAccessException>(() => device.RequestSettingsContentWithAuthAsync());

            Assert.Equal(DeviceAccessStatus.Unauthorized, e.Status);
        }
    }
}
