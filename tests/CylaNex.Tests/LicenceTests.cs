/*
 * Drives the Licence tab of the window through the trial-code flow and through key installation.
 * The right code is accepted, but no signed grant is obtained, so nothing is stored. A key whose
 * signature does not verify is rejected, and the access verdict stays Locked.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BraviLio.Licensing;
using Xunit;
using static CylaNex.Tests.Window;

namespace CylaNex.Tests
{
    /// <summary>The Licence tab of the window, against the stand-in that refuses every trial.</summary>
    public class LicenceTests : StandIn
    {
        private const string Email = "kiran@firm.example";

        [Fact]
        public void RequestOtpPutsACodeInTheOutbox()
        {
            string error;
            Assert.True(TrialClient.RequestOtp(Email, out error));
            Assert.Matches("^[0-9]{6}$", Outbox(Email, "trial"));
        }

        [Fact]
        public void TrialIsRefusedForAWrongAndARightCodeAndNothingIsSaved()
        {
            using (MainForm form = Open(2))
            {
                Input(form, "Email").Text = Email;
                Click(form, "Send code");
                Pump(() => Shows(form, "We've emailed you a 6-digit code."));
                string code = Outbox(Email, "trial");
                // Picks a code that cannot be the real one: 000000, unless that happens to be the
                // real code.
                Input(form, "Code from the email").Text = code == "000000" ? "111111" : "000000";
                Click(form, "Start trial");
                Pump(() => Shows(form, "Wrong or expired code."));
                Input(form, "Code from the email").Text = code;
                Click(form, "Start trial");
                Pump(() => Shows(form, "No trial grant can be signed here."));
            }
            Assert.Null(TrialManager.ReadStoredGrant());
        }

        [Fact]
        public void AnInvalidKeyIsNotInstalledAndTheVerdictStaysLocked()
        {
            using (MainForm form = Open(2))
            {
                // The payload names this computer's account and is valid for 30 days, so only the
                // signature can make the key fail.
                string payload = LicenseFormat.BuildPayload(new LicenseInfo { LicenseId = "L1", Account = LicenseManager.MachineAccount(), Issued = DateTime.UtcNow, Expiry = DateTime.UtcNow.AddDays(30) });
                // The key box is the only visible multi-line text box on the tab.
                Controls(form).OfType<TextBox>().Single(t => t.Visible && t.Multiline).Text = LicenseFormat.ComposeKey(payload, new byte[64]);
                Click(form, "Install key");
                Assert.True(Shows(form, "License key is invalid or corrupted."));
                Assert.True(Shows(form, "Locked: Start your free 15-day trial, or enter a license key."));
            }
            Assert.Null(LicenseManager.ReadStoredKey());
        }
    }
}
