using System;
using System.IO;

namespace BraviLio.Licensing
{
    /// <summary>
    /// Whether the Control Panel desktop-notification channel is on for this
    /// machine. On by default; persists per-user.
    /// </summary>
    public static class NotificationSettings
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
            get { return Path.Combine(Dir, "notify.txt"); }
        }

        /// <summary>True unless the user has turned desktop notification off.</summary>
        public static bool Enabled
        {
            get
            {
                try
                {
                    // No file means the setting was never saved, so notifications default to on. A
                    // read error also counts as on.
                    if (!File.Exists(FilePath)) return true;
                    // Only a trimmed "0" disables notifications; "1", a blank file or any other
                    // text reads as enabled.
                    return File.ReadAllText(FilePath).Trim() != "0";
                }
                catch { return true; }
            }
            set
            {
                try
                {
                    // Failures are swallowed, so a lost write leaves the previous setting, or the
                    // default of on, in force.
                    Directory.CreateDirectory(Dir);
                    File.WriteAllText(FilePath, value ? "1" : "0");
                }
                catch { /* persistence best-effort */ }
            }
        }
    }
}
