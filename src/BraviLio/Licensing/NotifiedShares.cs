using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BraviLio.Licensing
{
    /// <summary>
    /// Tracks which received-share ids this machine has already raised a desktop
    /// notification for, so the Control Panel never pops the same toast twice —
    /// even across restarts. Lives under ApplicationData/BraviLio.
    /// </summary>
    public static class NotifiedShares
    {
        private static string Dir
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "BraviLio");
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(Dir, "notified_shares.txt"); }
        }

        /// <summary>The set of share ids already notified on this machine.</summary>
        public static HashSet<string> Load()
        {
            // Ordinal comparison: ids that differ only in case count as different shares.
            var set = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        var t = line.Trim();
                        // Surrounding whitespace is trimmed and blank lines are skipped before an
                        // id is stored.
                        if (t.Length > 0) set.Add(t);
                    }
            }
            catch { /* fresh set on any read problem */ }
            return set;
        }

        /// <summary>Add ids to the notified set, keeping only the most recent 500.</summary>
        public static void Add(IEnumerable<string> ids)
        {
            try
            {
                // Reads the file again on every call, so ids from earlier calls persist without
                // the caller keeping a set.
                var set = Load();
                foreach (var id in ids)
                    if (!string.IsNullOrEmpty(id)) set.Add(id);
                Directory.CreateDirectory(Dir);
                // Caps the file at 500 lines. With 520 ids, the first 20 in set enumeration order
                // are dropped.
                var kept = set.Count > 500 ? set.Skip(set.Count - 500) : set.AsEnumerable();
                File.WriteAllLines(FilePath, kept);
            }
            catch { /* notify-once is best-effort */ }
        }
    }
}
