/*
 * Covers installing, detecting and removing the Excel add-in, the diagnostics report, the update
 * check, the internet time test, the scheduled tasks and the Diagnostics tab. Install state is
 * read from a key under HKEY_CURRENT_USER, so tests create or inspect that key directly and
 * Dispose removes it. Installation is gated twice: first on a machine account existing, then on
 * the server granting a licence. The server never grants one here, so every install ends refused
 * with nothing registered. Server answers such as version.json are written with WriteData before
 * the call that reads them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BraviLio.Licensing;
using Microsoft.Win32;
using Xunit;
using static CylaNex.Tests.Window;

namespace CylaNex.Tests
{
    /// <summary>The Add-in and Diagnostics tabs, against the stand-in that holds no licence for any computer.</summary>
    public class AddinAndDiagnosticsTests : StandIn
    {
        /// <summary>
        /// The registration path that the installer, IsInstalled and the report all look at. Tests
        /// write to it directly to make the add-in look installed.
        /// </summary>
        private const string AddinKey = @"Software\Microsoft\Office\Excel\Addins\NumProof";

        public override void Dispose()
        {
            // The false argument keeps this from throwing when a test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(AddinKey, false);
            base.Dispose();
        }

        [Fact]
        public void InstallAsksForASeatFirstThenReportsTheLicenceRefusal()
        {
            string msg;
            Assert.False(AddinInstaller.InstallOrUpdate(out msg));
            // Without a machine account the installer stops before the licence check.
            Assert.StartsWith("Activate a seat on this computer first", msg);
            // Once the account exists, the refusal comes from the licence check instead, and
            // nothing is written to the registry.
            LicenseManager.EnsureMachineAccount();
            Assert.False(AddinInstaller.InstallOrUpdate(out msg));
            Assert.Equal("This computer doesn't hold an active NumProof licence. Activate or claim a seat first, then install the add-in.", msg);
            Assert.Null(Registry.CurrentUser.OpenSubKey(AddinKey));
            Assert.False(AddinInstaller.IsInstalled());
        }

        [Fact]
        public void AddinTabShowsTheRefusalOnInstall()
        {
            // Index 3 opens the window on the Add-in tab, where the install button and the status
            // text live.
            using (MainForm form = Open(3))
            {
                Click(form, "Install / update");
                Pump(() => Shows(form, "This computer doesn't hold an active NumProof licence. Activate or claim a seat first, then install the add-in."));
                Assert.True(Shows(form, "Not installed."));
            }
        }

        [Fact]
        public void UninstallRemovesTheRegistrationAndTheFolder()
        {
            Directory.CreateDirectory(AddinInstaller.InstallDir);
            File.WriteAllText(Path.Combine(AddinInstaller.InstallDir, "bravilio.vsto"), "<manifest/>");
            // A manifest file in InstallDir plus the Manifest value are enough for IsInstalled to
            // report true, so Uninstall must clear both.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(AddinKey)) k.SetValue("Manifest", "file:///bravilio.vsto|vstolocal");
            Assert.True(AddinInstaller.IsInstalled());
            AddinInstaller.Uninstall();
            Assert.Null(Registry.CurrentUser.OpenSubKey(AddinKey));
            Assert.False(Directory.Exists(AddinInstaller.InstallDir));
        }

        [Fact]
        public void ReportSaysRegisteredOnceTheAddinKeyExists()
        {
            Assert.Contains("NO — Excel won't show NumProof", Diagnostics.BuildReport());
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(AddinKey))
            {
                k.SetValue("Manifest", "file:///x/bravilio.vsto|vstolocal");
                // LoadBehavior is stored as a DWORD, and the report turns the value 3 into the
                // words checked below.
                k.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            }
            string report = Diagnostics.BuildReport();
            Assert.Contains("Add-in registered       : yes", report);
            Assert.Contains("3 (load at startup)", report);
        }

        [Fact]
        public void UpdateCheckReportsANewerVersionOnlyWhenThereIsOne()
        {
            // The changelog holds JSON escapes for a newline and for quotes, which Check must turn
            // back into real characters.
            WriteData("version.json", "{\"latest\":\"9.2.0\",\"url\":\"https://shop.example/dl\",\"changelog\":\"One.\\nTwo \\\"quoted\\\".\"}");
            UpdateInfo u = UpdateClient.Check();
            Assert.True(u.Ok && u.UpdateAvailable);
            Assert.Equal("9.2.0", u.Latest);
            Assert.Equal("One.\nTwo \"quoted\".", u.Changelog);
            // An equal version means no update. A missing file makes the whole check fail rather
            // than report no update.
            WriteData("version.json", "{\"latest\":\"" + UpdateClient.CurrentVersion + "\"}");
            Assert.False(UpdateClient.Check().UpdateAvailable);
            File.Delete(Path.Combine(Data, "version.json"));
            Assert.False(UpdateClient.Check().Ok);
        }

        [Fact]
        public void InternetTestReportsTheServersDate()
        {
            string answer = Diagnostics.TestInternetTime();
            Assert.StartsWith("Online. Server time: ", answer);
            // "Online. Server time: " is 21 characters, so the rest is the date. It is read as UTC
            // and must be within two minutes of the test's clock.
            DateTime date = DateTime.Parse(answer.Substring(21), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            Assert.True(Math.Abs((DateTime.UtcNow - date).TotalMinutes) < 2);
        }

        [Fact]
        public void RemoveDeletesBothScheduledTasks()
        {
            // Ensure writes one file per task into StubDir/tasks, so two tasks give two files;
            // Remove must leave the folder empty.
            CheckinTask.Ensure();
            string tasks = Path.Combine(StubDir, "tasks");
            Assert.Equal(2, Directory.GetFiles(tasks).Length);
            CheckinTask.Remove();
            Assert.Empty(Directory.GetFiles(tasks));
        }

        [Fact]
        public void DiagnosticsTabShowsTheReportTheUpdateAndTurnsNotificationsOff()
        {
            string account = LicenseManager.EnsureMachineAccount();
            WriteData("version.json", "{\"latest\":\"9.2.0\",\"url\":\"https://shop.example/dl\",\"changelog\":\"Faster.\"}");
            using (MainForm form = Open(4))
            {
                Pump(() => Controls(form).OfType<TextBox>().Any(t => t.Text.Contains("Install account         : " + account)
                    && t.Text.Contains("License status          : No license installed.")));
                Click(form, "Check for updates");
                Pump(() => Shows(form, "Version 9.2.0 is available (this is " + UpdateClient.CurrentVersion + ").\nFaster."));
                // The tab has a single check box. Unchecking it must persist, because the setting
                // is read again after the form is disposed.
                Controls(form).OfType<CheckBox>().Single().Checked = false;
            }
            Assert.False(NotificationSettings.Enabled);
        }
    }
}
