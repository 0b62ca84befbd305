using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BraviLio.Licensing {
    // Hardware fingerprint for anti-sharing (per-seat trial). Derived from the Windows
    // MachineGuid — stable across reboots. Sent to the backend as ?fp=, so every sender
    // must salt identically.
    public static class MachineFingerprint
    {
        private const string Salt = "BraviLio-fp-v1";

        public static string Compute()
        {
            // Every machine whose MachineGuid can't be read gets the same fingerprint.
            string guid = ReadMachineGuid() ?? "unknown-machine";
            using (SHA256 sha = SHA256.Create())
            {
                // The hash input is "BraviLio-fp-v1|<guid>". Changing Salt or the separator changes
                // every machine's fingerprint.
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(Salt + "|" + guid));
                StringBuilder sb = new StringBuilder(64);
                // The output is always 64 lowercase hex characters.
                foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static string ReadMachineGuid()
        {
            try
            {
                // The 64-bit view lets 32-bit and 64-bit processes on the same machine read the
                // same value.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return k == null ? null : k.GetValue("MachineGuid") as string;
            }
            catch { return null; }
        }
    }
}
