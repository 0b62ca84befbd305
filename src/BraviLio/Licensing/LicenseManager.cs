/*
 * Keeps licensing state in small text files under roaming application data: the key, an id_state
 * line holding the machine account and two more fields, and a check-in timestamp. Evaluate runs a
 * key through ordered checks: blank, signature, machine account, revocation, expiry. The first
 * failing check sets the state. EvaluateInstalled applies this to the stored key and account.
 * SaveKey also stamps the check-in clock that AccessManager uses for its offline grace window.
 */
using System;
using System.IO;

namespace BraviLio.Licensing
{
    public static class LicenseManager
    {
        private static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraviLio"); } }
        private static string KeyPath { get { return Path.Combine(Dir, "license.txt"); } }
        private static string IdStatePath { get { return Path.Combine(Dir, "id_state.txt"); } }   // {account}|{checkedOut}|{recoverCount}
        private static string CheckinPath { get { return Path.Combine(Dir, "checkin.txt"); } }     // last online license pull (UTC ticks)

        /// <summary>
        /// Returns the trimmed stored key, or null when the file is missing or unreadable.
        /// </summary>
        public static string ReadStoredKey()
        {
            try { return File.Exists(KeyPath) ? File.ReadAllText(KeyPath).Trim() : null; }
            catch { return null; }
        }

        public static void SaveKey(string key)
        {
            // Unlike the other writers here, directory and write errors propagate to the caller,
            // and the check-in is stamped only after the key is written.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(KeyPath, (key ?? "").Trim());
            StampCheckin();
        }

        // The local license is "checked in" every time we successfully pull it from BelreTro.
        // AccessManager uses this to grant an offline grace window instead of trusting a
        // signature-verified key forever after the subscription lapses.
        public static void StampCheckin()
        {
            try { Directory.CreateDirectory(Dir); File.WriteAllText(CheckinPath, DateTime.UtcNow.Ticks.ToString()); }
            catch { }
        }

        public static DateTime? LastCheckinUtc()
        {
            try
            {
                if (!File.Exists(CheckinPath)) return null;
                long ticks;
                // Non-numeric, zero or negative contents are treated as no check-in.
                if (long.TryParse(File.ReadAllText(CheckinPath).Trim(), out ticks) && ticks > 0)
                {
                    DateTime d = new DateTime(ticks, DateTimeKind.Utc);
                    // A future timestamp is rejected, so it cannot stretch the offline grace
                    // window.
                    if (d <= DateTime.UtcNow) return d;   // ignore future (clock-skew) values
                }
            }
            catch { }
            return null;
        }

        public static void ClearKey()
        {
            try { if (File.Exists(KeyPath)) File.Delete(KeyPath); } catch { }
        }

        // The machine account stored in id_state.txt, or null if there is none.
        public static string MachineAccount()
        {
            try
            {
                if (File.Exists(IdStatePath))
                {
                    // Only the first field is the account: "AB12CD||0" gives AB12CD, while an
                    // empty first field gives null.
                    string[] parts = File.ReadAllText(IdStatePath).Trim().Split('|');
                    if (parts.Length >= 1 && !string.IsNullOrEmpty(parts[0])) return parts[0];
                }
            }
            catch { }
            return null;
        }

        // Returns the machine account, minting one if id_state.txt is absent.
        public static string EnsureMachineAccount()
        {
            string a = MachineAccount();
            if (!string.IsNullOrEmpty(a)) return a;
            try
            {
                Directory.CreateDirectory(Dir);
                // If the file exists but has an empty account field it is left untouched, and the
                // method then returns null.
                if (!File.Exists(IdStatePath))
                {
                    string account = NewAccount();
                    // New state: the account, an empty second field and a third field of 0.
                    File.WriteAllText(IdStatePath, account + "||0");
                }
            }
            catch { }
            return MachineAccount();
        }

        // Assign a machine account explicitly, keeping the other id_state.txt fields.
        // No-op for blank input.
        public static void SetMachineAccount(string account)
        {
            if (string.IsNullOrEmpty(account)) return;
            try
            {
                Directory.CreateDirectory(Dir);
                string checkedOut = "", recover = "0";
                if (File.Exists(IdStatePath))
                {
                    string[] parts = File.ReadAllText(IdStatePath).Trim().Split('|');
                    if (parts.Length >= 2) checkedOut = parts[1];
                    if (parts.Length >= 3) recover = parts[2];
                }
                // The account is trimmed and upper-cased. Missing second and third fields default
                // to "" and "0", and fields beyond the third are dropped.
                File.WriteAllText(IdStatePath, account.Trim().ToUpper() + "|" + checkedOut + "|" + recover);
            }
            catch { }
        }

        // 6 base-36 characters derived from a fresh random GUID.
        private static string NewAccount()
        {
            // Takes the GUID's first eight bytes as a 64-bit number and writes its six lowest
            // base-36 digits, from right to left. Example: bits 37 gives 37%36=1, then 1%36=1, so
            // "000011".
            ulong bits = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0);
            char[] chars = new char[6];
            for (int i = 5; i >= 0; i--)
            {
                chars[i] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[ (int)(bits % 36UL) ];
                bits /= 36UL;
            }
            return new string(chars);
        }

        public static LicenseResult Evaluate(string key, string machineAccount, DateTime utcNow)
        {
            if (string.IsNullOrWhiteSpace(key))
                return new LicenseResult { State = LicenseState.Unlicensed, Message = "No license installed." };

            LicenseInfo info;
            if (!LicenseVerifier.TryVerify(key, out info))
                return new LicenseResult { State = LicenseState.Invalid, Message = "License key is invalid or corrupted." };

            // A blank machineAccount skips this check; otherwise accounts compare
            // case-insensitively.
            if (!string.IsNullOrEmpty(machineAccount) &&
                !string.Equals(info.Account, machineAccount, StringComparison.OrdinalIgnoreCase))
                return new LicenseResult { State = LicenseState.WrongMachine, Info = info,
                    Message = "This key belongs to a different machine (account " + info.Account + ")." };

            // Revocation is checked before expiry, so a revoked key that has also expired reports
            // Revoked.
            if (Revocation.IsRevoked(info.LicenseId))
                return new LicenseResult { State = LicenseState.Revoked, Info = info, Message = "This license has been revoked." };

            // Only dates are compared, so a key stays Active through its whole expiry day and
            // becomes Expired on the next UTC day.
            if (utcNow.Date > info.Expiry.Date)
                return new LicenseResult { State = LicenseState.Expired, Info = info,
                    Message = "License expired on " + info.Expiry.ToString("dd MMM yyyy") + "." };

            string msg = "Active — valid until " + info.Expiry.ToString("dd MMM yyyy") + ".";
            return new LicenseResult { State = LicenseState.Active, Info = info, Message = msg };
        }

        public static LicenseResult EvaluateInstalled(DateTime utcNow)
        {
            return Evaluate(ReadStoredKey(), MachineAccount(), utcNow);
        }
    }

    /// <summary>
    /// Parsed license claims; the Issued and Expiry values come from TryParsePayload as midnight
    /// UTC.
    /// </summary>
    public sealed class LicenseInfo
    {
        public string LicenseId;
        public string Account;
        public string Name;
        public string Plan;
        public DateTime Issued;
        public DateTime Expiry;   // UTC date (inclusive through end of day)
    }

    /// <summary>
    /// IsLicensed is true only for Active; Expired, Revoked and the other states all count as
    /// unlicensed.
    /// </summary>
    public sealed class LicenseResult
    {
        public LicenseState State;
        public LicenseInfo Info;
        public string Message;
        public bool IsLicensed { get { return State == LicenseState.Active; } }
    }
}
