/*
 * Gathers installation facts for a support report: versions, add-in registration, Excel bitness,
 * WebView2 presence, native binaries, ID state, licence status and OS. BuildReport calls the
 * private probes in a fixed order and writes each result as a padded label: value line, with blank
 * lines between groups. Each probe catches its own exceptions and returns a placeholder such as
 * unknown, missing or ?, so one unreadable key or file never stops the report. The remaining
 * public members return single items on their own, and FindProductCode looks up the installer's
 * product code in the uninstall registry.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BraviLio.Licensing;

namespace CylaNex
{
    internal static class Diagnostics
    {
        /// <summary>
        /// This is the folder of the running assembly, not AddinInstaller.InstallDir; the
        /// bravilio.dll, tessdata and native-binary checks look here.
        /// </summary>
        public static string InstallDir
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        /// <summary>
        /// The same roaming folder that TrialManager uses for trial.dat; id_state.txt and
        /// settings.json are read from here.
        /// </summary>
        public static string AppDataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraviLio"); }
        }

        public static string LicenseStatusText()
        {
            // Evaluates the installed licence against the current UTC time and keeps only the
            // message.
            return LicenseManager.EvaluateInstalled(DateTime.UtcNow).Message;
        }

        public static string DisplayName
        {
            // A missing file or key shows as the dash that Blank returns.
            get { return Blank(ReadSetting("DisplayName")); }
        }

        public static string InstallAccount()
        {
            Tuple<string,string,int> st = ReadIdState();
            return string.IsNullOrEmpty(st.Item1) ? "(not yet assigned)" : st.Item1;
        }

        public static string BuildReport()
        {
            StringBuilder sb = new StringBuilder();
            // {0,-24} left-aligns each label in 24 characters so the values line up; e.g. OS is
            // followed by 22 spaces before the colon.
            Action<string, string> L = delegate(string p, string v) { sb.AppendLine(string.Format("{0,-24}: {1}", p, v)); };

            L("Control Panel version", Ver());
            // The ?? "" guard keeps Path.Combine from throwing on a null folder; the path then
            // resolves against the working directory.
            string dll = Path.Combine(InstallDir ?? "", "bravilio.dll");
            if (File.Exists(dll)) L("Add-in version", System.Diagnostics.FileVersionInfo.GetVersionInfo(dll).FileVersion);
            else L("Add-in", "bravilio.dll NOT found in install folder");
            L("Install folder", InstallDir);
            sb.AppendLine();

            Tuple<bool,string,string> reg = ReadAddinRegistration();
            L("Add-in registered", reg.Item1 ? "yes" : "NO — Excel won't show NumProof");
            if (reg.Item1)
            {
                // Only 3 and 2 get an explanation; any other value is shown bare.
                L("  LoadBehavior", reg.Item2 + (reg.Item2 == "3" ? " (load at startup)" :
                                                 reg.Item2 == "2" ? " (was disabled by Excel)" : ""));
                L("  Manifest", reg.Item3);
            }
            L("Excel bitness", DetectExcelBitness());
            L("WebView2 runtime", DetectWebView2());
            string tess = Path.Combine(InstallDir ?? "", "tessdata");
            L("OCR tessdata", Directory.Exists(tess) ? "present" : "MISSING");
            sb.AppendLine();

            sb.AppendLine("Native binaries:");
            // Every DLL is checked in both the x86 and x64 subfolders, and PeArch reports each
            // file's actual machine type, so a copy of the wrong bitness is visible.
            foreach (string arch in new string[]{ "x86", "x64" })
                foreach (string f in new string[]{ "pdfium.dll", "WebView2Loader.dll" })
                {
                    string p = Path.Combine(InstallDir ?? "", arch, f);
                    L("  " + arch + "\\" + f, File.Exists(p) ? "present (" + PeArch(p) + ")" : "missing");
                }
            sb.AppendLine();

            Tuple<string,string,int> st = ReadIdState();
            L("Install account", string.IsNullOrEmpty(st.Item1) ? "(not yet assigned)" : st.Item1);
            // Shows the second field and the counter, e.g. a file containing A7|X|12 prints X
            // #12; without a valid file it prints (none)  #0.
            L("ID counter", (string.IsNullOrEmpty(st.Item2) ? "(none)" : st.Item2) + "  #" + st.Item3);
            L("License status", LicenseStatusText());
            sb.AppendLine();
            L("OS", Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)"));
            L("Settings folder", AppDataDir);
            return sb.ToString();
        }

        /// <summary>
        /// A HEAD request to the address ServerAddress.Of resolves. Any exception text, including
        /// HTTP error statuses, is returned after the Offline prefix, and only the Date header is
        /// reported on success.
        /// </summary>
        public static string TestInternetTime()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ServerAddress.Of("https://www.google.com"));
                req.Method = "HEAD"; req.Timeout = 4000; req.Proxy = WebRequest.DefaultWebProxy;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    string d = resp.Headers["Date"];
                    return string.IsNullOrEmpty(d) ? "Connected, but no Date header." : "Online. Server time: " + d;
                }
            }
            catch (Exception ex) { return "Offline / blocked: " + ex.Message; }
        }

        /// <summary>
        /// Searches current user before local machine, and the native uninstall key before
        /// WOW6432Node. Returns the first subkey whose name starts with { and whose DisplayName
        /// contains the product text, or null if none matches.
        /// </summary>
        public static string FindProductCode()
        {
            RegistryHive[]  hives = new RegistryHive[]{ RegistryHive.CurrentUser, RegistryHive.LocalMachine };
            string[]        paths = new string[]{
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
                @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
            foreach (RegistryHive hive in hives)
                foreach (string path in paths)
                    try
                    {
                        // RegistryView.Default follows this process's bitness when opening the
                        // base key.
                        using (RegistryKey basek = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                        using (RegistryKey uninst = basek.OpenSubKey(path))
                        {
                            // continue inside the using block still disposes both keys before the
                            // next path.
                            if (uninst == null) continue;
                            foreach (string sub in uninst.GetSubKeyNames())
                                using (RegistryKey sk = uninst.OpenSubKey(sub))
                                {
                                    string dn = sk != null ? sk.GetValue("DisplayName") as string : null;
                                    if (dn != null && dn.IndexOf("BraviLio", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                        sub.StartsWith("{")) return sub;
                                }
                        }
                    }
                    catch { }
            return null;
        }

        /// <summary>
        /// Gives the full four-part version, unlike UpdateClient.CurrentVersion, which drops the
        /// revision.
        /// </summary>
        private static string Ver() { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        private static string Blank(string s) { return string.IsNullOrEmpty(s) ? "—" : s; }

        private static string FmtDate(string iso)
        {
            DateTime d;
            return DateTime.TryParse(iso, out d) ? d.ToString("dd MMM yyyy") : iso;
        }

        private static Tuple<bool,string,string> ReadAddinRegistration()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Excel\Addins\NumProof"))
                {
                    // Registered means only that the key exists; missing values convert to empty
                    // strings.
                    if (k == null) return Tuple.Create(false, "", "");
                    string lb = Convert.ToString(k.GetValue("LoadBehavior"));
                    string m  = Convert.ToString(k.GetValue("Manifest"));
                    return Tuple.Create(true, lb, m);
                }
            }
            catch { return Tuple.Create(false, "", ""); }
        }

        private static string DetectExcelBitness()
        {
            try
            {
                // Click-to-Run installs record their platform here. Any other install falls
                // through to reading the PE header of the App Paths target.
                using (RegistryKey ctr = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
                {
                    string plat = ctr != null ? ctr.GetValue("Platform") as string : null;
                    if (plat == "x64")       return "64-bit";
                    else if (plat == "x86")  return "32-bit";
                }
            }
            catch { }
            try
            {
                using (RegistryKey ap = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe"))
                {
                    string p = ap != null ? ap.GetValue(null) as string : null;
                    if (!string.IsNullOrEmpty(p) && File.Exists(p))
                        return PeArch(p) == "x64" ? "64-bit" : "32-bit";
                }
            }
            catch { }
            return "unknown";
        }

        private static string DetectWebView2()
        {
            // 32-bit view first (right answer for a 32-bit Excel, also readable from 64-bit).
            string[] keys = new string[]{
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}" };
            foreach (string k in keys)
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(k))
                    {
                        string v = rk != null ? rk.GetValue("pv") as string : null;
                        if (!string.IsNullOrEmpty(v) && v != "0.0.0.0") return v;
                    }
                }
                catch { }
            // Per-user installs are checked last, under the current user.
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                {
                    string v = rk != null ? rk.GetValue("pv") as string : null;
                    if (!string.IsNullOrEmpty(v) && v != "0.0.0.0") return v;
                }
            }
            catch { }
            return "NOT installed";
        }

        /// <summary>
        /// Expects exactly three pipe-separated fields. Any other shape, or a read error, yields
        /// empty strings and 0, and a non-numeric third field becomes 0.
        /// </summary>
        private static Tuple<string,string,int> ReadIdState()
        {
            try
            {
                string f = Path.Combine(AppDataDir, "id_state.txt");
                if (File.Exists(f))
                {
                    string[] p = File.ReadAllText(f).Trim().Split('|');
                    if (p.Length == 3) { int n; return Tuple.Create(p[0], p[1], int.TryParse(p[2], out n) ? n : 0); }
                }
            }
            catch { }
            return Tuple.Create("", "", 0);
        }

        private static string ReadSetting(string key)
        {
            try
            {
                string f = Path.Combine(AppDataDir, "settings.json");
                if (!File.Exists(f)) return null;
                // Reads a flat string value with a regex, not a JSON parser. The key is
                // regex-escaped, and the value runs up to the next double quote.
                Match m = Regex.Match(File.ReadAllText(f), "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
                return m.Success ? m.Groups[1].Value : null;
            }
            catch { return null; }
        }

        private static string PeArch(string path)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // Offset 0x3C holds the position of the PE header; the 16-bit machine field
                    // sits 4 bytes after it, past the PE signature.
                    fs.Position = 0x3C;
                    int e = br.ReadInt32();
                    fs.Position = e + 4;
                    ushort m = br.ReadUInt16();
                    if (m == 0x014C) return "x86";
                    if (m == 0x8664) return "x64";
                    // Any other machine value is shown in hex.
                    return "0x" + m.ToString("X");
                }
            }
            catch { return "?"; }
        }
    }
}
