/*
 * Unit tests for the licensing pieces that need no server: key evaluation, payload and key format,
 * the access verdict, seat price text, the notification setting, the notified-share list and the
 * revocation cache. Each test runs in a fresh Sandbox, so files are written with WriteConfig just
 * before the call that reads them. A file that is absent means the default state.
 */
using System;
using System.IO;
using System.Linq;
using BraviLio.Licensing;
using Xunit;

namespace CylaNex.Tests
{
    public class LicensingTests : Sandbox
    {
        [Fact]
        public void EvaluateTellsNoKeyFromAnInvalidOne()
        {
            DateTime now = DateTime.UtcNow;
            // A blank or whitespace key counts as no key and gives Unlicensed. Anything non-blank
            // that fails to parse or verify gives Invalid.
            Assert.Equal(LicenseState.Unlicensed, LicenseManager.Evaluate("  ", "ABC123", now).State);
            Assert.Equal(LicenseState.Invalid, LicenseManager.Evaluate("not-a-key", "ABC123", now).State);
            string payload = LicenseFormat.BuildPayload(new LicenseInfo { LicenseId = "L1", Account = "ABC123", Issued = now, Expiry = now.AddDays(30) });
            LicenseResult forged = LicenseManager.Evaluate(LicenseFormat.ComposeKey(payload, new byte[64]), "ABC123", now);
            Assert.Equal(LicenseState.Invalid, forged.State);
            Assert.Equal("License key is invalid or corrupted.", forged.Message);
        }

        [Fact]
        public void PayloadAndKeyRoundTrip()
        {
            var info = new LicenseInfo { LicenseId = "L9", Account = "ZX81AB", Name = "Rao | Sons", Plan = "team",
                Issued = new DateTime(2026, 1, 2), Expiry = new DateTime(2027, 1, 2) };
            string payload = LicenseFormat.BuildPayload(info);
            // Fields are joined by '|' in the order id, account, name, plan, issued, expiry, with
            // dates as yyyy-MM-dd. A '|' inside the name becomes '/', so the field count stays
            // six.
            Assert.Equal("L9|ZX81AB|Rao / Sons|team|2026-01-02|2027-01-02", payload);
            LicenseInfo back;
            Assert.True(LicenseFormat.TryParsePayload(payload, out back));
            Assert.Equal(new DateTime(2027, 1, 2), back.Expiry);
            // Parsed dates come back marked as UTC, not Unspecified.
            Assert.Equal(DateTimeKind.Utc, back.Expiry.Kind);

            // Varied signature bytes show that the key carries the signature through exactly.
            byte[] sig = Enumerable.Range(0, 64).Select(i => (byte)(i * 7)).ToArray();
            string key = LicenseFormat.ComposeKey(payload, sig);
            string p2; byte[] s2;
            Assert.True(LicenseFormat.TrySplitKey(key, out p2, out s2));
            Assert.Equal(payload, p2);
            Assert.Equal(sig, s2);
            // Appending a further dot-separated part makes the split fail.
            Assert.False(LicenseFormat.TrySplitKey(key + ".x", out p2, out s2));
        }

        [Fact]
        public void NothingValidInstalledIsLockedWithTheTrialMessage()
        {
            AccessResult r = AccessManager.Evaluate(DateTime.UtcNow);
            Assert.Equal(AccessLevel.Locked, r.Level);
            Assert.Equal("Start your free 15-day trial, or enter a license key.", r.Message);

            // An unverifiable licence file and a trial grant that TrialManager rates Invalid still
            // give the plain trial prompt, not an error.
            WriteConfig("license.txt", "bm90.c2lnbmVk");
            TrialManager.SaveGrant("bm90.Z3JhbnRlZA");
            Assert.Equal(TrialState.Invalid, TrialManager.Evaluate(DateTime.UtcNow).State);
            r = AccessManager.Evaluate(DateTime.UtcNow);
            Assert.Equal(AccessLevel.Locked, r.Level);
            Assert.Equal("Start your free 15-day trial, or enter a license key.", r.Message);
        }

        [Fact]
        public void SeatPriceIsShownInWholeRupeesWithA499Fallback()
        {
            Assert.Equal("₹499", new AccountOverview().RupeesPerSeat);
            // 150000 shows as ₹1500. 49950, which is not a whole number of rupees, and the unset
            // amount both show ₹499.
            Assert.Equal("₹499", new AccountOverview { PerSeatAmount = 49950 }.RupeesPerSeat);
            Assert.Equal("₹1500", new AccountOverview { PerSeatAmount = 150000 }.RupeesPerSeat);
        }

        [Fact]
        public void OnlyAZeroTurnsNotificationsOff()
        {
            Assert.True(NotificationSettings.Enabled);
            // The text is trimmed, and only "0" turns notifications off. Any other text, such as
            // "off", leaves them on, as does having no file.
            WriteConfig("notify.txt", " 0\n");
            Assert.False(NotificationSettings.Enabled);
            WriteConfig("notify.txt", "off");
            Assert.True(NotificationSettings.Enabled);
            // The setter writes the file, so the getter reads the new value back.
            NotificationSettings.Enabled = false;
            Assert.False(NotificationSettings.Enabled);
        }

        [Fact]
        public void NotifiedSharesKeepEachIdOnceAndTheLast500()
        {
            // Empty and null ids are skipped, and repeats are kept once, in first-seen order, also
            // across separate calls.
            NotifiedShares.Add(new[] { "s1", "s2", "s1", "", null });
            NotifiedShares.Add(new[] { "s2" });
            Assert.Equal(new[] { "s1", "s2" }, File.ReadAllLines(Path.Combine(ConfigDir, "notified_shares.txt")));
            NotifiedShares.Add(Enumerable.Range(0, 520).Select(i => "n" + i));
            // The 2 earlier ids plus 520 new ones make 522 distinct ids, which exceeds the cap, so
            // only 500 remain.
            Assert.Equal(500, NotifiedShares.Load().Count);
        }

        [Fact]
        public void RevocationReadsTheCacheFile()
        {
            Assert.False(Revocation.IsRevoked("AB12"));
            // Ids are matched after trimming and without regard to case. With no cache file
            // nothing is revoked, and null is never revoked.
            WriteConfig("revoked_cache.txt", "XY99\nAB12 \n");
            Assert.True(Revocation.IsRevoked("ab12"));
            Assert.False(Revocation.IsRevoked("CD34"));
            Assert.False(Revocation.IsRevoked(null));
        }
    }
}
