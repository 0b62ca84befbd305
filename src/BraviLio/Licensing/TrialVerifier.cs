/*
 * Checks a trial grant string against a built-in P-256 public key and, only if the ECDSA signature
 * over the payload text verifies, decodes that text into a TrialGrant. LicenseFormat.TrySplitKey
 * first separates the grant into payload text and signature bytes. The payload is then verified
 * with SHA-256, split on '|' into four fields, and its last two fields are parsed as UTC dates.
 * BuildPayload produces the same pipe-joined form, so a grant decoded here rebuilds to exactly the
 * text that was signed.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BraviLio.Licensing
{
    /// <summary>
    /// NumProof — Free Trial grant verification.
    ///
    /// Bakes in a P-256 PUBLIC key only. Trial grants are ECDSA P-256 (ES256)
    /// over the UTF-8 payload string (GrantId|FpHash|YYYY-MM-DD|YYYY-MM-DD).
    /// </summary>
    public static class TrialVerifier
    {
        // P-256 public key, x||y uncompressed (64 bytes), base64.
        private const string PublicKeyB64 =
            "GscbzhSEIwcZsj6Huz21DXTDI7YJ4cLcY7nFYuJJBnSwFSmi1KVEWXMADy3Wlb9vZ4Hd6GTWyZbXj1Gu/Y9x0w==";

        /// <summary>GrantId|FpHash|YYYY-MM-DD|YYYY-MM-DD — pipe-joined.</summary>
        public static string BuildPayload(TrialGrant g)
        {
            // Null ids become empty strings. Dates use the invariant culture so the text never
            // depends on the machine's locale or calendar. For example, id A1 and fingerprint ab12
            // give A1|ab12|yyyy-MM-dd|yyyy-MM-dd.
            return string.Join("|",
                g.GrantId ?? "", g.FpHash ?? "",
                g.Issued.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                g.Expiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Verifies a trial grant string.
        /// Returns true and fills <paramref name="grant"/> only when the signature
        /// is valid — callers must still check FpHash and Expiry themselves.
        /// </summary>
        public static bool TryVerify(string grantString, out TrialGrant grant)
        {
            grant = null;
            string payloadJson; byte[] sig;
            // A malformed grant string fails here, before any cryptographic work.
            if (!LicenseFormat.TrySplitKey(grantString, out payloadJson, out sig)) return false;

            try
            {
                byte[] pub = Convert.FromBase64String(PublicKeyB64);
                // The key must be exactly a 32-byte X followed by a 32-byte Y.
                if (pub.Length != 64) return false;

                ECParameters p = new ECParameters();
                p.Curve = ECCurve.NamedCurves.nistP256;
                p.Q = new ECPoint { X = Slice(pub, 0, 32), Y = Slice(pub, 32, 32) };

                using (ECDsa ecdsa = ECDsa.Create(p))
                {
                    // VerifyData hashes the payload bytes with SHA-256 itself. sig must be in the
                    // fixed-length r||s form that .NET's ECDsa expects by default, not DER.
                    if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(payloadJson), sig, HashAlgorithmName.SHA256))
                        return false;
                }

                // Signature is good — now it's safe to trust the payload body.
                // Payload is GrantId|FpHash|YYYY-MM-DD|YYYY-MM-DD per BuildPayload.
                string[] f = payloadJson.Split('|');
                // A GrantId or FpHash containing '|' produces more than four fields and is
                // rejected even when the signature is valid.
                if (f.Length != 4) return false;

                // AssumeUniversal together with AdjustToUniversal gives a UTC DateTime at
                // midnight, so the local time zone does not shift Evaluate's date comparisons.
                DateTimeStyles s = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
                DateTime issued, expiry;
                if (!DateTime.TryParseExact(f[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, s, out issued)) return false;
                if (!DateTime.TryParseExact(f[3], "yyyy-MM-dd", CultureInfo.InvariantCulture, s, out expiry)) return false;

                grant = new TrialGrant { GrantId = f[0], FpHash = f[1], Issued = issued, Expiry = expiry };
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies l bytes starting at offset o into a new array.
        /// </summary>
        private static byte[] Slice(byte[] a, int o, int l)
        {
            byte[] x = new byte[l];
            Array.Copy(a, o, x, 0, l);
            return x;
        }
    }
}
