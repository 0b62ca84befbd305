/*
 * Asks the backend's /poll endpoint, passing the stored machine account and hardware fingerprint,
 * whether the reply reports located as true. No account, a network error or any other exception
 * yields false.
 */
using System;
using System.IO;
using System.Net;

namespace BraviLio.Licensing {
    // Asks the backend whether this machine's account is currently flagged as "located".
    public static class Heartbeat
    {
        static string BaseUrl { get { return ServerAddress.Of("https://trial-api.example"); } }

        public static bool Poll()
        {
            try
            {
                string account = LicenseManager.MachineAccount();
                if (string.IsNullOrEmpty(account)) return false;
                string fp = MachineFingerprint.Compute();
                string url = BaseUrl + "/poll?account=" + Uri.EscapeDataString(account) + "&fp=" + Uri.EscapeDataString(fp);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET"; req.Timeout = 8000;
                req.Proxy = WebRequest.DefaultWebProxy;
                string body;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream())) { body = r.ReadToEnd(); }
                // Plain text search, case-insensitive, accepting either no space or exactly one
                // space after the colon; any other spacing reads as false.
                return body.IndexOf("\"located\":true", StringComparison.OrdinalIgnoreCase) >= 0
                    || body.IndexOf("\"located\": true", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }
    }
}
