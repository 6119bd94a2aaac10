/*
 * Tests the edit wrapper around a device. Against the stub, a changed secondary DNS is applied to
 * the server and the edit ends Completed and disabled. Offline, editing fields makes the edit
 * Dirty and enabled, and a bad subnet mask makes execution end in ParameterError with the error
 * flag set.
 */
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.ViewModels;
using Xunit;

namespace EvmeRen.Tests
{
    [Collection("stub")]
    public class DeviceEditTests
    {
        private readonly StubFixture stub;

        /// <summary>
        /// xUnit passes in the one StubFixture of the "stub" collection, so stub.Server is the same
        /// server the signed-in models talk to.
        /// </summary>
        public DeviceEditTests(StubFixture stub)
        {
            this.stub = stub;
        }

        [Fact]
        public async Task ACheckedRowIsAppliedToItsDevice()
        {
            var core = await StubFixture.LoginAsync();
            var device = core.CreateDeviceFromIpAddress("127.0.0.2");
            await device.RequestSettingsContentWithAuthAsync();
            var edit = new DeviceEdit(device);
            edit.DeviceForEdit.SecondaryDns.Value = "127.0.0.56";

            await edit.ExecuteAsync();

            Assert.Equal(DeviceEditStatus.Completed, edit.Status);
            Assert.False(edit.IsEnabled.Value);
            Assert.Equal("127.0.0.56", stub.Server.Devices.Single(d => d.Serial == "SN001").SecondaryDns);
        }

        [Fact]
        public async Task AnEditedRowIsCheckedAndABadMaskIsAParameterError()
        {
            var edit = new DeviceEdit(new CoreModel().CreateDeviceFromIpAddress("127.0.0.2"));
            Assert.False(edit.IsEnabled.Value);

            edit.DeviceForEdit.IpAddress.Value = "192.168.0.5";
            edit.DeviceForEdit.SubnetMask.Value = "255.255.0.255";

            Assert.Equal(DeviceEditStatus.Dirty, edit.Status);
            Assert.True(edit.IsEnabled.Value);
            Assert.False(edit.DeviceForEdit.IpAddress.HasErrors);
            Assert.True(edit.DeviceForEdit.SubnetMask.HasErrors);

            await edit.ExecuteAsync();

            Assert.Equal(DeviceEditStatus.ParameterError, edit.Status);
            Assert.True(edit.HasError.Value);
        }
    }
}
