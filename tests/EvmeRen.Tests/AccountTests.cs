/*
 * Checks sign-in against the shared stub server. A successful login fills the account's scopes and
 * agency and saves the mail address in settings. After five wrong passwords, the next attempt is
 * blocked even with the right one.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EvmeRen.Constants;
using EvmeRen.Models;
using Xunit;

namespace EvmeRen.Tests
{
    [Collection("stub")]
    public class AccountTests
    {
        [Fact]
        public async Task LoginFillsScopesAndAgencyAndSavesMailAddress()
        {
            var core = await StubFixture.LoginAsync();

            Assert.Equal(new List<Scope> { Scope.Agency, Scope.Use }, core.Account.Scopes);
            Assert.Equal("AG1", core.Account.AgencyName);
            Assert.Equal(StubFixture.Mail, Properties.Settings.Default.MailAddress);
        }

        [Fact]
        public async Task WrongPasswordIsUnmatchAndTheSixthTryIsBlocked()
        {
            var account = new CoreModel().Account;
            for (var i = 0; i < 5; i++)
            {
                Assert.Equal(Account.LoginResult.Unmatch, await account.LoginAsync("blocked@example.com", "wrong"));
            }
            // The sixth try uses the password the fixture registered for this account, so Blocked
            // comes from the five earlier failures and not from the password.
            Assert.Equal(Account.LoginResult.Blocked, await account.LoginAsync("blocked@example.com", "right"));
        }
    }
}
