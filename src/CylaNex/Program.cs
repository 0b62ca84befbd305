using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BraviLio.Licensing;

namespace CylaNex
{
    internal static class Program
    {
        // Bind this process to its own AppUserModelID so Windows attributes
        // the taskbar icon and notifications to NumProof.
        [System.Runtime.InteropServices.DllImport(
            "shell32.dll", SetLastError = true)]
        private static extern void SetCurrentProcessExplicitAppUserModelID(
            [System.Runtime.InteropServices.MarshalAs(
                System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            string AppID);

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                SetCurrentProcessExplicitAppUserModelID(
                    "NumProof.ControlPanel");
            }
            catch
            {
                // non-fatal — toast falls back to generic attribution
            }

            // Headless path used by the scheduled task: pull the signed card,
            // fetch the revocation list, exit. The UI stays closed.
            if (args != null && Array.IndexOf(args, "--checkin") >= 0)
            {
                // Each step has its own catch so a failed license refresh still lets the
                // revocation list update; failures leave no trace and the process still ends
                // normally.
                try { LicenseFetch.Refresh(); } catch { }
                try { Revocation.RefreshIfStale(); } catch { }
                return;
            }

            // Headless team-notification poll. Asks the service if anyone
            // shared a template with this user.
            if (args != null && Array.IndexOf(args, "--poll") >= 0)
            {
                try { Heartbeat.Poll(); } catch { }
                // Show notifications for shares we haven't told the user about
                // yet. Persisted in NotifiedShares so a share is notified once.
                try { PollNotify(); } catch { }
                return;
            }

            // Both calls must come before any window is created; SetCompatibleTextRenderingDefault
            // throws once one exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Re-register the daily check-in every launch — repairs it if the
            // scheduled task was deleted, relocated, or never created.
            try { CheckinTask.Ensure(); } catch { }
            Application.Run(new MainForm());
        }

        static void PollNotify()
        {
            if (!NotificationSettings.Enabled) return;
            var pending = TeamNotify.FetchPending();
            // An empty poll returns before NotifiedShares is read.
            if (pending.Count == 0) return;
            var seen = NotifiedShares.Load();
            // Shares without a ShareId are dropped, since they could not be recorded as notified.
            var fresh = pending.Where(p =>
                p.ShareId != null && !seen.Contains(p.ShareId)).ToList();
            if (fresh.Count == 0) return;
            // Remember them BEFORE showing, so a crash mid-toast doesn't loop.
            NotifiedShares.Add(fresh.Select(f => f.ShareId));
            ShowBackgroundToast(fresh);
        }

        // Background toast: no visible window, just a tray icon with a
        // balloon tip.
        static void ShowBackgroundToast(System.Collections.Generic.List<ShareLite> fresh)
        {
            // The poll path returns before Main's own visual-styles setup, so it is enabled here.
            Application.EnableVisualStyles();
            // Exactly one fresh share names the template and sender; two or more show only the
            // count, e.g. "3 templates were shared with you."
            string firstName = fresh.Count == 1 ? fresh[0].Name : null;
            string firstFrom = fresh.Count == 1
                ? (string.IsNullOrEmpty(fresh[0].SharedBy)
                    ? "A colleague" : fresh[0].SharedBy)
                : null;
            string body = fresh.Count == 1
                ? $"{firstFrom} shared \"{firstName}\" with you."
                : $"{fresh.Count} templates were shared with you.";

            using (var ni = new NotifyIcon())
            {
                ni.Icon = SystemIcons.Information;
                ni.Visible = true;
                ni.Text = "NumProof";

                // Clicking the balloon launches the control panel.
                ni.BalloonTipClicked += (s, e) =>
                {
                    try
                    {
                        // Started with no arguments, so the new process takes the interactive
                        // path.
                        System.Diagnostics.Process.Start(
                            Application.ExecutablePath);
                    }
                    catch { }
                    Application.ExitThread();
                };

                // Tear down once the balloon closes so the tray doesn't
                // keep a stale icon.
                ni.BalloonTipClosed += (s, e) => Application.ExitThread();

                ni.ShowBalloonTip(
                    timeout: 8000,
                    tipTitle: "NumProof — templates shared with you",
                    tipText: body,
                    tipIcon: ToolTipIcon.Info);

                // Safety net in case BalloonTipClosed never fires.
                using (var killer = new Timer { Interval = 15000 })
                {
                    killer.Tick += (s, e) => Application.ExitThread();
                    killer.Start();

                    // Message loop with no form; it ends when any of the three handlers calls
                    // ExitThread, at the latest after 15 seconds.
                    Application.Run();
                }
            }
        }

    }
}
