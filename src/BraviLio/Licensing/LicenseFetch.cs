using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace BraviLio.Licensing {

    // Pulls the machine account's subscription key from the BelreTro backend and saves it
    // locally, so a plan change or new signup is picked up without manual key-pasting.
    public static class LicenseFetch
    {
        static string BaseUrl { get { return ServerAddress.Of("https://trial-api.example"); } }

        // Returns true when a valid (active) key is installed after the call.
        public static bool Refresh()
        {
            try
            {
                string account = LicenseManager.MachineAccount();
                if (string.IsNullOrEmpty(account)) return false;   // no account → keep local trial
                string fp = MachineFingerprint.Compute();
                string url = BaseUrl + "/license?account=" + Uri.EscapeDataString(account) + "&fp=" + Uri.EscapeDataString(fp);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET"; req.Timeout = 8000;
                req.Proxy = WebRequest.DefaultWebProxy;   // honor system/corporate proxy
                string body;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream())) { body = r.ReadToEnd(); }
                // Takes the first non-empty "key" string anywhere in the body.
                Match k = Regex.Match(body, "\"key\"\\s*:\\s*\"([^\"]+)\"");
                if (!k.Success) return false;                       // new / no plan → keep local trial
                string key = k.Groups[1].Value;
                // Checked against this machine's account, so a key for another account
                // (WrongMachine), a revoked key or an invalid key is never saved.
                LicenseResult res = LicenseManager.Evaluate(key, account, DateTime.UtcNow);
                // Save only a cryptographically-valid key for this machine:
                // Active, or Expired (so we can show the right "renew" state). Never save garbage.
                if (res.State == LicenseState.Active || res.State == LicenseState.Expired)
                {
                    LicenseManager.SaveKey(key);    // also stamps the last-checkin clock
                    // An expired key is saved and restarts the check-in clock, but the result is
                    // still false.
                    return res.State == LicenseState.Active;
                }
                return false;
            }
            catch { return false; }   // offline / server error → leave the local license as-is
        }
    }
}
