/*
 * Verifies license keys offline using ECDSA on P-256 with SHA-256 and an embedded public key. The
 * key is split by LicenseFormat and its signature is checked against the payload's UTF-8 bytes.
 * Only then is the payload parsed. Any failure, including an exception, returns false with info
 * null.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BraviLio.Licensing
{
    // Offline vendor license verification. The private signing key stays on the issuance
    // server. Rotate by replacing PublicKeyB64 and rebuilding.
    public static class LicenseVerifier
    {
        private const string PublicKeyB64 = "l6z2Sm03WWIIP70UT1r6YJqJWDoXOlmSh5AEjEeSJSTTrY44QjhNWxJLkhULhF2HYYk8juQqGTWSn5590q0SMw==";

        // Key format: {claimsBase64Url}.{sigBase64Url}
        // Claims payload: licenseId|account|name|plan|issuedYYYY-MM-DD|expiryYYYY-MM-DD
        public static bool TryVerify(string licenseKey, out LicenseInfo info)
        {
            info = null;
            string payload;
            byte[] signature;
            if (!LicenseFormat.TrySplitKey(licenseKey, out payload, out signature))
                return false;

            try
            {
                byte[] pub = Convert.FromBase64String(PublicKeyB64);
                // The public key must decode to 64 bytes: raw X then Y coordinates of 32 bytes
                // each, with no prefix byte.
                if (pub.Length != 64) return false;
                ECParameters pubKey = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = Slice(pub, 0, 32), Y = Slice(pub, 32, 32) }
                };
                using (ECDsa dsa = ECDsa.Create(pubKey))
                {
                    // .NET's ECDsa.VerifyData expects the signature by default in IEEE P1363 form,
                    // r followed by s, 64 bytes for this curve.
                    if (!dsa.VerifyData(Encoding.UTF8.GetBytes(payload), signature, HashAlgorithmName.SHA256))
                        return false;
                }
                // A correctly signed payload still fails here unless it has six fields and valid
                // dates.
                return LicenseFormat.TryParsePayload(payload, out info);
            }
            catch { return false; }
        }

        private static byte[] Slice(byte[] a, int off, int len)
        {
            byte[] b = new byte[len];
            Array.Copy(a, off, b, 0, len);
            return b;
        }
    }
}
