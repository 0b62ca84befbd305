/*
 * Tests the sign-in paths of AuthClient: signup, password login, two-factor login, email-code
 * login and password reset. SignedUp creates the account and then logs out, so each test starts
 * signed out with a known password. Codes the server sends are read back from the Outbox by email
 * and purpose, either 2fa or login.
 */
using BraviLio.Licensing;
using Xunit;

namespace CylaNex.Tests
{
    public class SignInTests : StandIn
    {
        private const string Email = "asha@firm.example";

        private void SignedUp(string password = "correct horse", bool twoFactor = false)
        {
            Assert.True(AuthClient.Signup(Email, password, "Asha", "98200").Ok);
            AuthClient.Logout();
            // Turns on two-factor by rewriting the server's users.txt, changing each "|0" to "|1".
            if (twoFactor) WriteData("users.txt", string.Join("\n", DataLines("users.txt")).Replace("|0", "|1"));
        }

        [Fact]
        public void SignupRefusesAShortPasswordAndASecondAccount()
        {
            // Password length is checked first: 5 characters is below the minimum of 8.
            AuthResult shortPw = AuthClient.Signup(Email, "short", "", "");
            Assert.False(shortPw.Ok);
            Assert.Equal("Password must be at least 8 characters.", shortPw.Error);
            AuthResult r = AuthClient.Signup(Email, "correct horse", "Asha", "");
            Assert.True(r.Ok);
            Assert.StartsWith("cust_", r.AccountId);
            Assert.True(AuthClient.IsLoggedIn);
            // A second signup with the same email is refused, even with a different password.
            Assert.Equal("An account with this email already exists.", AuthClient.Signup(Email, "another one", "", "").Error);
        }

        [Fact]
        public void PasswordLoginShowsTheServersErrorForAWrongPassword()
        {
            SignedUp();
            AuthResult wrong = AuthClient.Login(Email, "wrong password");
            Assert.Equal("Wrong email or password.", wrong.Error);
            // A failed login leaves the client signed out.
            Assert.False(AuthClient.IsLoggedIn);
            Assert.True(AuthClient.Login(Email, "correct horse").Ok);
            Assert.Equal(Email, AuthClient.Me().Email);
        }

        [Fact]
        public void TwoFactorLoginNeedsTheCodeItWrote()
        {
            SignedUp(twoFactor: true);
            AuthResult first = AuthClient.Login(Email, "correct horse");
            // The password alone only reports that a code is needed. No session is opened until
            // the code is sent as well.
            Assert.True(first.Needs2fa);
            Assert.False(AuthClient.IsLoggedIn);
            string code = Outbox(Email, "2fa");
            // Picks a code that cannot be the real one: 000000, unless that happens to be the real
            // code.
            Assert.False(AuthClient.Login(Email, "correct horse", code == "000000" ? "111111" : "000000").Ok);
            Assert.True(AuthClient.Login(Email, "correct horse", code).Ok);
            Assert.True(AuthClient.IsLoggedIn);
        }

        [Fact]
        public void EmailCodeLogin()
        {
            SignedUp();
            string msg;
            Assert.True(AuthClient.RequestCode(Email, out msg));
            Assert.Equal("We've emailed you a 6-digit code.", msg);
            // "12345x" cannot be a code the server sent, so it gets the wrong-code error.
            Assert.Equal("Wrong or expired code.", AuthClient.VerifyCode(Email, "12345x").Error);
            Assert.True(AuthClient.VerifyCode(Email, Outbox(Email, "login")).Ok);
            Assert.True(AuthClient.IsLoggedIn);
            // Asking for a code for an unknown email fails.
            Assert.False(AuthClient.RequestCode("nobody@firm.example", out msg));
        }

        [Fact]
        public void PasswordResetSetsTheNewPassword()
        {
            SignedUp();
            string msg;
            Assert.True(AuthClient.RequestCode(Email, out msg));
            // The reset uses the same login code that RequestCode just sent.
            Assert.True(AuthClient.ResetPassword(Email, Outbox(Email, "login"), "brand new pass").Ok);
            AuthClient.Logout();
            Assert.False(AuthClient.Login(Email, "correct horse").Ok);
            Assert.True(AuthClient.Login(Email, "brand new pass").Ok);
        }
    }
}
