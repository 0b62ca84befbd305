/*
 * Keeps the trial grant string in a per-user file and works out the trial's state from it.
 * Evaluate reads the file, has TrialVerifier check the signature and decode the grant, then checks
 * the machine fingerprint and then the expiry date, returning the first state that applies.
 * Evaluate can report something other than None only after SaveGrant has written a grant.
 */
using System;
using System.IO;
using BraviLio.Licensing;   // MachineFingerprint, LicenseFormat

namespace BraviLio.Licensing
{
    public static class TrialManager
    {
        private static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraviLio"); }
        }
        private static string GrantPath { get { return Path.Combine(Dir, "trial.dat"); } }

        public static string ReadStoredGrant()
        {
            // Any read failure, such as a locked file or denied access, returns null exactly as a
            // missing file does.
            try { return File.Exists(GrantPath) ? File.ReadAllText(GrantPath).Trim() : null; }
            catch { return null; }
        }

        public static void SaveGrant(string grant)
        {
            // Creates the roaming settings folder on first save. Unlike the read path, write
            // failures propagate to the caller.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(GrantPath, (grant ?? "").Trim());
        }

        public static void ClearGrant()
        {
            try { if (File.Exists(GrantPath)) File.Delete(GrantPath); } catch { }
        }

        public static TrialResult Evaluate(DateTime utcNow)
        {
            string raw = ReadStoredGrant();
            if (string.IsNullOrWhiteSpace(raw))
                return new TrialResult { State = TrialState.None, Message = "No trial started." };

            TrialGrant g;
            if (!TrialVerifier.TryVerify(raw, out g))
                return new TrialResult { State = TrialState.Invalid, Message = "Trial grant is invalid." };

            // The case-insensitive comparison lets upper- and lower-case hex fingerprints match.
            string thisFp = MachineFingerprint.Compute();
            if (!string.Equals(g.FpHash, thisFp, StringComparison.OrdinalIgnoreCase))
                return new TrialResult { State = TrialState.WrongMachine, Grant = g,
                                         Message = "Trial grant is for a different machine." };

            // Only dates are compared, so a grant expiring on day D counts as expired only from
            // D+1. utcNow must be UTC because Expiry is parsed as UTC.
            if (utcNow.Date > g.Expiry.Date)
                return new TrialResult { State = TrialState.Expired, Grant = g,
                                         Message = "Free trial ended on " + g.Expiry.ToString("dd MMM yyyy") + "." };

            // Whole calendar days remaining until the expiry date.
            int daysLeft = (int)Math.Ceiling((g.Expiry.Date - utcNow.Date).TotalDays);
            // Example: if today is the 10th and the expiry is the 13th, 3 days are left. On the
            // 13th itself the state is still Active, DaysLeft is 0, and the message reads 0 days
            // left.
            return new TrialResult {
                State = TrialState.Active, Grant = g, DaysLeft = daysLeft,
                Message = "Free trial — " + daysLeft + " day" + (daysLeft == 1 ? "" : "s") + " left."
            };
        }
    }
}
