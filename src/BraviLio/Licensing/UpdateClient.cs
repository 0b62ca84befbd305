/*
 * Compares this build's assembly version with the latest version reported by a server endpoint and
 * packages the answer as UpdateInfo. Check makes one GET request, pulls the latest, url and
 * changelog string fields from the reply with a regex, and sets UpdateAvailable when the numeric
 * comparison finds the current version lower. Every failure is swallowed, so callers must test Ok
 * before trusting the other fields; Current is always filled.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BraviLio.Licensing
{
    /// <summary>What the update check returned. Ok=false means it couldn't be determined (offline, server error) — callers should fail open and say nothing.</summary>
    public class UpdateInfo
    {
        /// <summary>
        /// True only after the whole reply was read and parsed. Latest can still be null if the
        /// field was absent.
        /// </summary>
        public bool   Ok;
        public string Current;          // this install's version
        public string Latest;           // newest version on the server
        public string Url;              // download / release-notes URL
        public string Changelog;        // plain-text changelog (may be null)
        /// <summary>
        /// Set only from Compare. A missing Latest compares as all zeros, so this stays false.
        /// </summary>
        public bool   UpdateAvailable;
    }

    /// <summary>
    /// Asks the NumProof server whether a newer Control Panel build exists.
    /// One small GET to the /version endpoint.
    /// Blocking with a short timeout: a dead network must never hang whatever
    /// triggered this.
    /// </summary>
    public static class UpdateClient
    {
        private static string Base { get { return ServerAddress.Of("https://trial-worker.example"); } }

        /// <summary>This build's version, from the assembly itself.</summary>
        public static string CurrentVersion
        {
            get {
                // Only the first three components are reported, so Compare never sees the revision
                // number.
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        /// <summary>Never throws — any failure just leaves Ok=false.</summary>
        public static UpdateInfo Check()
        {
            UpdateInfo info = new UpdateInfo { Current = CurrentVersion };
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base + "/version");
                // Bounds the connection and the wait for the response; a timeout lands in the
                // catch and leaves Ok false.
                req.Timeout = 8000;
                req.Proxy   = WebRequest.DefaultWebProxy;
                string body;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    body = sr.ReadToEnd();

                info.Latest    = Str(body, "latest");
                info.Url       = Str(body, "url");
                info.Changelog = Unescape(Str(body, "changelog"));
                info.UpdateAvailable = Compare(info.Current, info.Latest) < 0;
                info.Ok        = true;
            }
            catch { }
            return info;
        }

        /// <summary>-1 if a &lt; b, 0 if equal, 1 if a &gt; b, comparing dot-separated numbers.</summary>
        private static int Compare(string a, string b)
        {
            // Compares the first four numeric parts and pads the shorter version with zeros, so
            // 1.2 equals 1.2.0. Parts are compared as numbers, not text, so 1.2.3 is lower than
            // 1.10.0.
            int[] pa = Parts(a), pb = Parts(b);
            for (int i = 0; i < 4; i++)
            {
                int va = i < pa.Length ? pa[i] : 0;
                int vb = i < pb.Length ? pb[i] : 0;
                if (va != vb) return va < vb ? -1 : 1;
            }
            return 0;
        }

        private static int[] Parts(string v)
        {
            // Each part keeps only its digit characters, so 3-beta reads as 3. A part with no
            // digits reads as 0 because TryParse fails and leaves n at 0.
            if (string.IsNullOrEmpty(v)) return new int[0];
            string[] raw = v.Split('.');
            int[] outp = new int[raw.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                string digits = "";
                string s = raw[i];
                for (int c = 0; c < s.Length; c++) { if (char.IsDigit(s[c])) digits += s[c]; }
                int n; int.TryParse(digits, out n);
                outp[i] = n;
            }
            return outp;
        }

        private static string Str(string body, string field)
        {
            // Captures the JSON string value with its escape sequences intact: a backslash and the
            // character after it count as one unit, so an embedded \" does not end the match. The
            // field name is placed into the pattern as-is.
            Match m = Regex.Match(body, "\"" + field + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        // Changelog travels as one JSON string with \n escapes.
        private static string Unescape(string s)
        {
            return s == null ? null : s.Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }
}
