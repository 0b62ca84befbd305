using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace BraviLio.Licensing
{
    /// <summary>
    /// Revocation list: account numbers that have been revoked. Only the account
    /// numbers are kept. Fail-open: an unreachable list means nobody is blocked.
    /// </summary>
    public static class Revocation
    {
        /// <summary>URL of the hosted list.</summary>
        public static string ListUrl { get { return ServerAddress.Of("https://lists.example/bravilio/revoked.json"); } }

        private static readonly TimeSpan Cadence = TimeSpan.FromDays(7);

        private static string Dir
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "BraviLio");
            }
        }

        private static string CachePath
        {
            get { return Path.Combine(Dir, "revoked_cache.txt"); }
        }

        /// <summary>
        /// Fail-open: an empty id, a missing cache or a read error all report not revoked.
        /// </summary>
        public static bool IsRevoked(string licenseId)
        {
            try
            {
                if (string.IsNullOrEmpty(licenseId)) return false;
                if (!File.Exists(CachePath)) return false;
                // Each cache line is trimmed and compared case-insensitively, so "ab12" matches a
                // line "AB12 ".
                foreach (string line in File.ReadAllLines(CachePath))
                    if (line.Trim().Equals(licenseId, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>Pull the list now if the cache is older than the cadence.</summary>
        public static void RefreshIfStale()
        {
            try
            {
                // With no cache the time is MinValue, so the first call always fetches. The clock
                // runs from the file's write time, so only a successful write restarts the 7 days.
                // A failed fetch leaves the file alone and retries on the next call.
                DateTime last = File.Exists(CachePath) ? File.GetLastWriteTimeUtc(CachePath) : DateTime.MinValue;
                if (DateTime.UtcNow - last < Cadence) return;

                var req = (HttpWebRequest)WebRequest.Create(ListUrl);
                req.Timeout = 4000;
                // Credential-free; use the default proxy only if a corporate one is configured.
                req.Proxy = WebRequest.DefaultWebProxy;
                req.UserAgent = "BraviLio";

                string body;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                    body = sr.ReadToEnd();

                // Tolerant parse: pull strings out of the "revoked" array.
                var list = new List<string>();
                // The lazy match ends at the first ']', so entries must be plain strings. A body
                // without a "revoked" array still succeeds and rewrites the cache empty.
                Match m = Regex.Match(body, "\"revoked\"\\s*:\\s*\\[(.*?)\\]", RegexOptions.Singleline);
                if (m.Success)
                    foreach (Match em in Regex.Matches(m.Groups[1].Value, "\"([^\"]+)\""))
                        list.Add(em.Groups[1].Value);

                Directory.CreateDirectory(Dir);
                File.WriteAllLines(CachePath, list);
            }
            catch { /* network down or bad JSON — keep the previous cache */ }
        }
    }
}
