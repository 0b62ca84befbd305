/*
 * Downloads the spreadsheet add-in package for a machine that already holds an activated seat,
 * unpacks it into a per-user folder and registers it with Excel under the current user's registry
 * hive. InstallOrUpdate checks the account and downloads the zip to a uniquely named temp file. It
 * then wipes and refills the install folder, confirms the manifest file exists, trusts the
 * publisher certificate and writes the registry key. The temp zip is deleted whatever the outcome.
 * IsInstalled needs both the manifest file and the registry Manifest value to exist, and Uninstall
 * removes both while ignoring failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using BraviLio.Licensing;
using Microsoft.Win32;

namespace CylaNex
{
    /// <summary>
    /// Fetches the current add-in build from the server on demand and installs
    /// it per user for Excel.
    /// </summary>
    public static class AddinInstaller
    {
        /// <summary>
        /// Diagnostics reads this same key to report whether the add-in is registered.
        /// </summary>
        private const string AddinKey = @"Software\Microsoft\Office\Excel\Addins\NumProof";

        public static string InstallDir
        {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NumProof");
            }
        }
        /// <summary>
        /// Its presence after extraction is the proof that the package unpacked fully.
        /// </summary>
        private static string VstoPath { get { return Path.Combine(InstallDir, "bravilio.vsto"); } }

        public static bool IsInstalled()
        {
            try {
                if (!File.Exists(VstoPath)) return false;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(AddinKey))
                    return k != null && k.GetValue("Manifest") != null;
            } catch { return false; }
        }

        /// <summary>
        /// Downloads the bundle and installs/updates the per-user Excel add-in.
        /// Returns false (with a reason) on any failure.
        /// </summary>
        public static bool InstallOrUpdate(out string message)
        {
            message = "";
            // Without an account no request is made. The account and the machine fingerprint are
            // sent as query parameters on the download.
            string account = LicenseManager.MachineAccount();
            if (string.IsNullOrEmpty(account))
            {
                message = "Activate a seat on this computer first (Seats tab), then install the add-in.";
                return false;
            }

            // The GUID in N form makes the name unique for each call, so concurrent or leftover
            // downloads never collide.
            string tmpZip = Path.Combine(Path.GetTempPath(), "numproof-addin-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                string fp = MachineFingerprint.Compute();
                string url = ServerAddress.Of("https://trial-worker.example/addin/bundle") + "?account=" + Uri.EscapeDataString(account)
                           + "&fp=" + Uri.EscapeDataString(fp);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method  = "GET";
                // 30 seconds for connecting and receiving the response headers; ReadWriteTimeout
                // then allows up to 3 minutes for each read while the bundle streams in.
                req.Timeout = 30000;
                req.ReadWriteTimeout = 180000;
                req.Proxy   = WebRequest.DefaultWebProxy;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream remote = resp.GetResponseStream())
                using (FileStream local = File.Create(tmpZip))
                    remote.CopyTo(local, 65536);

                // Per-user, no admin: `%LOCALAPPDATA%\NumProof`. Clean first so
                // stale files from an older release don't linger alongside the new ones;
                // files still open (Excel running) stop the install with that reason.
                if (Directory.Exists(InstallDir))
                    Directory.Delete(InstallDir, true);
                Directory.CreateDirectory(InstallDir);
                // ExtractToDirectory throws if a file it would write already exists, which is
                // another reason the folder is recreated empty first.
                ZipFile.ExtractToDirectory(tmpZip, InstallDir);

                // Checked after extraction, so a zip that lacks the manifest leaves the unpacked
                // files in place with nothing registered.
                if (!File.Exists(VstoPath)) { message = "The downloaded add-in package was incomplete. Please try again."; return false; }

                // Certificate trust runs before registration. Its failures are swallowed, so
                // registration goes ahead either way.
                TrustPublisherCert();
                RegisterForExcel();
                message = "NumProof add-in installed. Close and reopen Excel to start using it.";
                return true;
            }
            catch (WebException we) { message = ErrorFor(we); return false; }
            catch (Exception ex)    { message = "Could not install the add-in: " + ex.Message; return false; }
            finally { try { if (File.Exists(tmpZip)) File.Delete(tmpZip); } catch { } }
        }

        public static void Uninstall()
        {
            // Passing false makes a missing key a no-op. Each step has its own try, so a locked
            // folder does not prevent the registry removal.
            try { Registry.CurrentUser.DeleteSubKeyTree(AddinKey, false); } catch { }
            try { if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true); } catch { }
        }

        private static void RegisterForExcel()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AddinKey))
            {
                key.SetValue("FriendlyName", "NumProof");
                key.SetValue("Description",  "NumProof — PDF snipping & audit linking for Excel");
                key.SetValue("Manifest",     "file:///" + VstoPath.Replace('\\', '/') + "|vstolocal");
                // Written as a DWORD; Diagnostics shows the value 3 as load at startup.
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            }
        }

        private static void TrustPublisherCert()
        {
            // Adds the publisher certificate to the current user's TrustedPublisher
            // and Root stores, looking next to the Control Panel first and then in
            // the add-in's install folder.
            string cerPath = null;
            foreach (string candidate in new string[]{
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BraviLio.cer"),
                Path.Combine(InstallDir, "BraviLio.cer") })
                if (File.Exists(candidate)) { cerPath = candidate; break; }
            // If neither location has the certificate file, nothing is trusted and the install
            // continues.
            if (cerPath == null) return;

            foreach (string store in new string[]{ "TrustedPublisher", "Root" })
            {
                try
                {
                    // certutil runs once per store with -user, so only the current user's stores
                    // change. Each run is waited on for up to 15 seconds, and any failure is
                    // ignored.
                    using (Process p = Process.Start(new ProcessStartInfo("certutil.exe", "-user -f -addstore " + store + " \"" + cerPath + "\"")
                    {
                        UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                    }))
                        if (p != null) p.WaitForExit(15000);
                }
                catch { }
            }
        }

        /// <summary>
        /// A 403 or 503 status gets a specific explanation and any other status is reported by its
        /// number; no response at all means the server could not be reached.
        /// </summary>
        private static string ErrorFor(WebException we)
        {
            HttpWebResponse resp = we.Response as HttpWebResponse;
            if (resp != null)
            {
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                    return "This computer doesn't hold an active NumProof licence. Activate or claim a seat first, then install the add-in.";
                if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
                    return "Add-in delivery isn't configured on the server yet. Please try again later.";
                return "Server returned " + (int)resp.StatusCode + " while fetching the add-in.";
            }
            return "Couldn't reach NumProof to download the add-in. Check your internet connection.";
        }
    }
}
