using EvmeRen.Models;
using EvmeRen.ViewModels;
using Xunit;

namespace EvmeRen.Tests
{
    public class DeviceEditTests
    {
        [Fact]
        public void AnEditedRowIsCheckedAndABadMaskIsAParameterError()
        {
            var edit = new DeviceEdit(new CoreModel().CreateDeviceFromIpAddress("127.0.0.2"));
            Assert.False(edit.IsEnabled.Value);

            edit.DeviceForEdit.IpAddress.Value = "192.168.0.5";
            edit.DeviceForEdit.SubnetMask.Value = "255.255.0.255";

            Assert.Equal(DeviceEditStatus.Dirty, edit.Status);
            Assert.True(edit.IsEnabled.Value);
            Assert.False(edit.DeviceForEdit.IpAddress.HasErrors);
            Assert.True(edit.DeviceForEdit.SubnetMask.HasErrors);
        }
    }
}
