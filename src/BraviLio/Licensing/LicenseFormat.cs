/*
 * Converts between LicenseInfo and key text. A payload is six pipe-separated fields. A key is the
 * base64url of the payload's UTF-8 bytes, a dot, then the base64url signature. Dates are written
 * and read as invariant-culture yyyy-MM-dd treated as UTC, so building and then parsing returns
 * the same date.
 */
using System;
using System.Globalization;
using System.Text;

namespace BraviLio.Licensing {
    internal static class LicenseFormat
    {
        // Payload text: licenseId|account|name|plan|issuedYYYY-MM-DD|expiryYYYY-MM-DD
        public static string BuildPayload(LicenseInfo i)
        {
            // Pipes in name and plan become slashes so the payload keeps exactly six fields;
            // LicenseId and Account are not altered.
            string name = (i.Name ?? "").Replace("|", "/");
            string plan = (i.Plan ?? "").Replace("|", "/");
            return string.Join("|", new[] {
                i.LicenseId ?? "", i.Account ?? "", name, plan,
                i.Issued.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                i.Expiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
        }

        public static bool TryParsePayload(string payload, out LicenseInfo info)
        {
            info = null;
            if (string.IsNullOrEmpty(payload)) return false;
            string[] p = payload.Split('|');
            // Exactly six parts are required, so any extra pipe makes the payload unparseable.
            if (p.Length != 6) return false;
            // These styles yield midnight UTC with Kind Utc, independent of the machine's time
            // zone.
            const DateTimeStyles ds = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
            DateTime issued, expiry;
            if (!DateTime.TryParseExact(p[4], "yyyy-MM-dd", CultureInfo.InvariantCulture, ds, out issued)) return false;
            if (!DateTime.TryParseExact(p[5], "yyyy-MM-dd", CultureInfo.InvariantCulture, ds, out expiry)) return false;
            info = new LicenseInfo { LicenseId = p[0], Account = p[1], Name = p[2], Plan = p[3], Issued = issued, Expiry = expiry };
            return true;
        }

        public static string ComposeKey(string payload, byte[] signature)
        {
            return Base64Url.Encode(Encoding.UTF8.GetBytes(payload)) + "." + Base64Url.Encode(signature);
        }

        public static bool TrySplitKey(string key, out string payload, out byte[] signature)
        {
            payload = null; signature = null;
            if (string.IsNullOrWhiteSpace(key)) return false;
            // The key must contain exactly one dot separating payload and signature.
            string[] parts = key.Trim().Split('.');
            if (parts.Length != 2) return false;
            try { payload = Encoding.UTF8.GetString(Base64Url.Decode(parts[0])); signature = Base64Url.Decode(parts[1]); return true; }
            catch { return false; }
        }
    }

    // Base64 with URL-safe, unpadded alphabet.
    internal static class Base64Url
    {
        public static string Encode(byte[] b)
        {
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string s)
        {
            string t = s.Replace('-', '+').Replace('_', '/');
            // Restores stripped padding: a remainder of 2 gets "==" and 3 gets "=". A remainder of
            // 1 is left as is, so FromBase64String throws on it.
            switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
            return Convert.FromBase64String(t);
        }
    }
}
