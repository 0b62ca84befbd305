/*
 * Runs the program in its command-line modes, --checkin and --poll, and checks the files they
 * leave in the config folder. It also checks the two scheduled tasks that launch those modes.
 */
using System.IO;
using BraviLio.Licensing;
using Xunit;

namespace CylaNex.Tests
{
    public class HeadlessTests : StandIn
    {
        [Fact]
        public void CheckinWritesTheRevocationCacheAndSavesNoKey()
        {
            LicenseManager.EnsureMachineAccount();
            // Check-in copies the server's revoked ids into revoked_cache.txt, one per line in
            // server order.
            WriteData("revoked.json", "{\"revoked\": [\"LIC-1\", \"LIC-2\"]}");
            RunCylaNex("--checkin");
            Assert.Equal(new[] { "LIC-1", "LIC-2" }, File.ReadAllLines(Path.Combine(ConfigDir, "revoked_cache.txt")));
            Assert.Null(LicenseManager.ReadStoredKey());
        }

        [Fact]
        public void PollRecordsEachPendingShareOnceAndNoneWhileNotificationsAreOff()
        {
            string account = LicenseManager.EnsureMachineAccount();
            // Each line is account|id|title|sender|status. Only sh1 is both pending and addressed
            // to this computer's account, so it alone is recorded.
            WriteData("shares.txt", account + "|sh1|Bank recon|Asha|pending", account + "|sh0|Old|Asha|accepted", "OTHER1|sh9|Theirs|Ravi|pending");
            RunCylaNex("--poll");
            Assert.Contains(account, File.ReadAllText(Path.Combine(Data, "heartbeats.txt")));
            string notified = Path.Combine(ConfigDir, "notified_shares.txt");
            Assert.Equal(new[] { "sh1" }, File.ReadAllLines(notified));
            // A second poll finds sh1 already recorded and adds nothing.
            RunCylaNex("--poll");
            Assert.Equal(new[] { "sh1" }, File.ReadAllLines(notified));

            NotificationSettings.Enabled = false;
            WriteData("shares.txt", account + "|sh1|Bank recon|Asha|pending", account + "|sh2|GST|Asha|pending");
            // With notifications off, the poll records no new share, so sh2 is left out even
            // though it is pending.
            RunCylaNex("--poll");
            Assert.Equal(new[] { "sh1" }, File.ReadAllLines(notified));
        }

        [Fact]
        public void EnsureRegistersBothTasksThroughSchtasks()
        {
            CheckinTask.Ensure();
            string tasks = Path.Combine(StubDir, "tasks");
            Assert.Contains("<Arguments>--checkin</Arguments>", File.ReadAllText(Path.Combine(tasks, "NumProof Daily Check-in.xml")));
            Assert.Contains("<Arguments>--poll</Arguments>", File.ReadAllText(Path.Combine(tasks, "NumProof Location Poll.xml")));
        }
    }
}
