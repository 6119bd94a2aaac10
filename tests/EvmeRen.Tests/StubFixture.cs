/*
 * Starts one stub server with two accounts and four gateways and points the settings at loopback
 * addresses. xUnit's collection fixture shares it with every test class marked with the "stub"
 * collection and disposes it after they finish. LoginAsync gives each caller a fresh CoreModel
 * signed in as the main account.
 */
using System;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvvoniaStub;
using Xunit;

namespace EvmeRen.Tests
{
    /// <summary>
    /// Runs the cloud and gateway stand-in once for the tests that talk to it, and points the
    /// program's settings at it.
    /// </summary>
    public sealed class StubFixture : IDisposable
    {
        public const string Mail = "user@example.com";
        public const string Password = "secret";

        public StubServer Server { get; }

        public StubFixture()
        {
            // The settings are set before the server starts; UsbDeviceAddress is SN003's address,
            // so the USB path reaches that gateway.
            Properties.Settings.Default.ApiHost = "localhost";
            Properties.Settings.Default.SearchAddress = "127.0.0.1";
            Properties.Settings.Default.UsbDeviceAddress = "127.0.0.4";
            // An account is mail, password, scopes joined by +, agency and serials joined by +;
            // the blocked account has no agency and only the use scope. A device is serial,
            // version and address; SN009 is listed for no account.
            Server = StubServer.Start(new[]
            {
                "--account", $"{Mail},{Password},agency+use,AG1,SN001+SN002+SN003",
                "--account", "blocked@example.com,right,use,,SN001",
                "--device", "SN001,1.0.0,127.0.0.2",
                "--device", "SN002,1.0.1,127.0.0.3",
                "--device", "SN003,1.0.2,127.0.0.4",
                "--device", "SN009,2.0.0,127.0.0.9",
            });
        }

        public static async Task<CoreModel> LoginAsync()
        {
            var core = new CoreModel();
            // The helper asserts itself, so a failed sign-in stops the calling test here.
            Assert.Equal(Models.Account.LoginResult.Ok, await core.Account.LoginAsync(Mail, Password));
            return core;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubFixture>
    {
    }
}
