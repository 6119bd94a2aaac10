using EvmeRen.Models;
using EvmeRen.Views.Common;
using Xunit;

namespace EvmeRen.Tests
{
    public class DeviceFieldTests
    {
        /// <summary>
        /// Rows cover a usable host, the all-zero and broadcast addresses, a three-part address and
        /// an IPv6 one; only the first gives no error.
        /// </summary>
        [Theory]
        [InlineData("192.168.0.5", false)]
        [InlineData("0.0.0.0", true)]
        [InlineData("255.255.255.255", true)]
        [InlineData("192.168.0", true)]
        [InlineData("fe80::1", true)]
        public void TheAddressMustBeAUsableV4Address(string value, bool hasErrors)
        {
            var device = new CoreModel().CreateDeviceFromIpAddress("127.0.0.2");

            device.IpAddress.Value = value;

            Assert.Equal(hasErrors, device.IpAddress.HasErrors);
        }

        [Fact]
        public void TheMaskMustBeContiguousAndTheOthersBlankOrAnAddress()
        {
            var device = new CoreModel().CreateDeviceFromIpAddress("127.0.0.2");

            device.SubnetMask.Value = "255.255.255.0";
            Assert.False(device.SubnetMask.HasErrors);
            device.SubnetMask.Value = "255.0.255.0";
            Assert.True(device.SubnetMask.HasErrors);
            Assert.False(device.DefaultRouter.HasErrors);
            device.DefaultRouter.Value = "192.168.0.x";
            Assert.True(device.DefaultRouter.HasErrors);
        }

        [Fact]
        public void ACopyForEditKeepsTheValuesAndIsClean()
        {
            var device = new CoreModel().CreateDeviceFromIpAddress("127.0.0.2", DeviceAccessMode.Usb, "SN001");
            device.IpConfig = IpConfigMode.Static;
            device.IpAddress.Value = "192.168.0.5";
            // The original is dirty here, so the clean flag on the copy below is reset by
            // CopyForEdit rather than inherited.
            Assert.True(device.IsIpConfigDirty.Value);

            var copy = device.CopyForEdit();

            Assert.False(copy.IsIpConfigDirty.Value);
            Assert.Equal(IpConfigMode.Static, copy.IpConfig);
            Assert.Equal("192.168.0.5", copy.IpAddress.Value);
            Assert.Equal("SN001", copy.DeviceSerial.Value);
            Assert.Equal(DeviceAccessMode.Usb, copy.AccessMode);
        }

        [Fact]
        public void ADisconnectedDeviceIsExplainedByItsConnection()
        {
            // Only Status is set on the exception; the message differs by the access mode passed
            // alongside it.
            var e = new EvvoniaDeviceAccessException { Status = DeviceAccessStatus.Disconnected };

            Assert.Contains("USB", AccessErrorManager.GetMessage(e, DeviceAccessMode.Usb));
            Assert.Contains("LAN", AccessErrorManager.GetMessage(e, DeviceAccessMode.IpManual));
        }
    }
}
