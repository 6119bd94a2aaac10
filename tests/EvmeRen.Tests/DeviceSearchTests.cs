/*
 * Tests discovery and USB connection against the stub. A two-second search reports progress up to
 * 100 and hands back devices with serial, access address and version. Connecting through the
 * configured USB address yields a Usb-mode device reporting serial SN003.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Models;
using Xunit;

namespace EvmeRen.Tests
{
    [Collection("stub")]
    public class DeviceSearchTests
    {
        [Fact]
        public async Task SearchHandsOnEachDeviceWithItsSerialAndAddress()
        {
            var found = new List<DeviceAccess>();
            var progress = new List<int>();

            // The found list is locked around Add so that callbacks arriving together cannot
            // corrupt it; progress needs only its last value.
            await new DeviceSearch().DiscoverAsync(new CoreModel(), progress.Add, d => { lock (found) found.Add(d); }, TimeSpan.FromSeconds(2));

            Assert.Contains(found, d => d.Device.DeviceSerial.Value == "SN001" && d.Device.AccessAddress == "127.0.0.2" && d.Device.DeviceVersion.Value == "1.0.0");
            Assert.Contains(found, d => d.Device.DeviceSerial.Value == "SN003" && d.Device.AccessAddress == "127.0.0.4");
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public async Task TheUsbDeviceConnectsInUsbMode()
        {
            var core = await StubFixture.LoginAsync();
            var device = core.CreateDeviceUsbConnected();

            var result = await device.RequestSettingsContentWithAuthAsync();

            Assert.True(result.Result && device.IsConnected);
            Assert.Equal(DeviceAccessMode.Usb, device.AccessMode);
            Assert.Equal("SN003", device.DeviceSerial.Value);
        }
    }
}
