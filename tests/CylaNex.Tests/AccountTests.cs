/*
 * Exercises the account calls of AuthClient and StatusClient and the Account page of MainForm.
 * Every test starts signed in as a brand-new account that has no subscription. Paid operations are
 * therefore expected to fail with the server's own refusal text. The page is expected to show the
 * signed-in email next to this computer's account from LicenseManager.
 */
using System.Linq;
using BraviLio.Licensing;
using Xunit;
using static CylaNex.Tests.Window;

namespace CylaNex.Tests
{
    /// <summary>The calls of the Account page and the Seats tab, against the unpaid billing stand-in.</summary>
    public class AccountTests : StandIn
    {
        private const string Email = "ravi@firm.example";

        /// <summary>
        /// xUnit builds a new instance for each test, so this signup runs once per test. Signup
        /// also leaves the client logged in, which the Overview, profile and password calls below
        /// rely on.
        /// </summary>
        public AccountTests()
        {
            Assert.True(AuthClient.Signup(Email, "first password", "Ravi", "98100").Ok);
        }

        [Fact]
        public void AccountPageShowsTheAccountAndThisComputersAccount()
        {
            using (MainForm form = Open(0))
            {
                string account = LicenseManager.MachineAccount();
                // Pump is handed the condition that one control's text must meet, combining the
                // email, the empty subscription state and this computer's account.
                Pump(() => Controls(form).Any(c => c.Text.Contains("Email: " + Email) && c.Text.Contains("Subscription: none")
                    && c.Text.Contains("account " + account)));
            }
        }

        [Fact]
        public void OverviewOfANewAccountHasNoSubscriptionAndTheUserAsAdmin()
        {
            AccountOverview o = StatusClient.Overview();
            Assert.True(o.Ok);
            Assert.Equal("none", o.State);
            Assert.Equal(Email, o.AdminEmail);
            Assert.Empty(o.Seats);
            AuthClient.Logout();
            // After logout the same call must fail, which shows that Overview depends on the
            // session opened in the constructor.
            Assert.False(StatusClient.Overview().Ok);
        }

        [Fact]
        public void ProfileUpdateShowsInMe()
        {
            Assert.True(AuthClient.UpdateProfile("Ravi & Co", "98111").Ok);
            AuthResult me = AuthClient.Me();
            Assert.Equal("Ravi & Co", me.Name);
            Assert.Equal("98111", me.Phone);
        }

        [Fact]
        public void PasswordChangeSwapsWhichPasswordLogsIn()
        {
            string msg;
            // A wrong current password is refused, and the reason comes back through the out
            // parameter.
            Assert.False(AuthClient.ChangePassword("not it", "second password", out msg));
            Assert.Equal("Your current password is wrong.", msg);
            Assert.True(AuthClient.ChangePassword("first password", "second password", out msg));
            // Only the new password logs in afterwards, so the change reached the server and not
            // just the local session.
            Assert.False(AuthClient.Login(Email, "first password").Ok);
            Assert.True(AuthClient.Login(Email, "second password").Ok);
        }

        [Fact]
        public void PaidOperationsAreRefusedWithTheServersError()
        {
            string msg, expiry, code, pw;
            Assert.False(StatusClient.Activate(out msg, out expiry));
            Assert.Equal("This account has no active subscription.", msg);
            // A refused activation leaves no key stored on this computer.
            Assert.Null(LicenseManager.ReadStoredKey());
            Assert.False(StatusClient.Assign("new@firm.example", out code, out pw, out msg));
            Assert.Equal("This account has no active subscription.", msg);
            // Claim is judged by the seat code first: an unknown code gets the seat error rather
            // than the subscription one.
            Assert.False(StatusClient.Claim("SEAT1", "pw", out msg, out expiry));
            Assert.Equal("No seat with this code.", msg);
            SeatChangeResult addon = StatusClient.ChangeAddon("web");
            Assert.False(addon.Ok);
            Assert.Equal("This account has no active subscription.", addon.Error);
        }

        [Fact]
        public void CancelIsRefused()
        {
            string msg;
            Assert.False(StatusClient.Cancel(LicenseManager.EnsureMachineAccount(), out msg));
            Assert.Equal("There is no subscription to cancel.", msg);
        }
    }
}
