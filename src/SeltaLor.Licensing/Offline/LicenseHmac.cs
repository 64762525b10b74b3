/*
 * Authenticates byte messages, such as an AnchorState's canonical bytes, with HMAC-SHA256 under a
 * key derived per license. DeriveKey hashes the salt together with the license id and the server
 * time string, and Compute and Verify use that key. The ForAnchor variants feed them the V1 or V2
 * canonical form. Verify compares tags through FixedTimeEquals.
 */
using System;
using System.Security.Cryptography;
using SeltaLor.Licensing.Crypto;

namespace SeltaLor.Licensing.Offline
{
    /// <summary>
    /// MAC HMAC-SHA256 cloisonné par licence : la clé dérive du sel propre à la licence, de
    /// l'identifiant de licence et de l'heure serveur.
    /// </summary>
    public static class LicenseHmac
    {
        public static byte[] DeriveKey(byte[] perLicenseSalt, string licenseId, string serverTimeUtc)
        {
            if (perLicenseSalt == null)
            {
                throw new ArgumentNullException(nameof(perLicenseSalt));
            }
            if (licenseId == null)
            {
                throw new ArgumentNullException(nameof(licenseId));
            }
            if (serverTimeUtc == null)
            {
                throw new ArgumentNullException(nameof(serverTimeUtc));
            }

            // Key material is the salt followed by the bytes of "|id|time". For example, a 16-byte
            // salt with id "L1" and time "T" gives 16 + 5 = 21 bytes, hashed to a 32-byte key. Any
            // change in the salt, the id or the exact time string yields a different key.
            byte[] suffix = Sha256Util.Utf8("|" + licenseId + "|" + serverTimeUtc);
            byte[] material = new byte[perLicenseSalt.Length + suffix.Length];
            Buffer.BlockCopy(perLicenseSalt, 0, material, 0, perLicenseSalt.Length);
            Buffer.BlockCopy(suffix, 0, material, perLicenseSalt.Length, suffix.Length);
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(material);
            }
        }

        public static byte[] Compute(byte[] message, byte[] perLicenseSalt, string licenseId, string serverTimeUtc)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            using (var hmac = new HMACSHA256(DeriveKey(perLicenseSalt, licenseId, serverTimeUtc)))
            {
                return hmac.ComputeHash(message);
            }
        }

        /// <summary>
        /// A null message or tag returns false rather than throwing; a null salt, id or time still
        /// throws from DeriveKey.
        /// </summary>
        public static bool Verify(byte[] message, byte[] tag, byte[] perLicenseSalt, string licenseId, string serverTimeUtc)
        {
            if (message == null || tag == null)
            {
                return false;
            }
            return FixedTimeEquals(Compute(message, perLicenseSalt, licenseId, serverTimeUtc), tag);
        }

        public static byte[] ComputeForAnchor(AnchorState anchor, byte[] perLicenseSalt, string licenseId, string serverTimeUtc)
        {
            if (anchor == null)
            {
                throw new ArgumentNullException(nameof(anchor));
            }
            // V1 bytes carry only mds, mss and seq, so this tag does not cover the schema floor.
            return Compute(anchor.ToCanonicalBytes(), perLicenseSalt, licenseId, serverTimeUtc);
        }

        public static byte[] ComputeForAnchorV2(AnchorState anchor, byte[] perLicenseSalt, string licenseId, string serverTimeUtc)
        {
            if (anchor == null)
            {
                throw new ArgumentNullException(nameof(anchor));
            }
            // V2 adds msc, so a tag computed over one form does not match the other form's bytes.
            return Compute(anchor.ToCanonicalBytesV2(), perLicenseSalt, licenseId, serverTimeUtc);
        }

        /// <summary>Comparaison en temps constant (pour des tableaux de même longueur).</summary>
        public static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            // Differing lengths return at once; only equal-length arrays go through the full loop.
            if (a.Length != b.Length)
            {
                return false;
            }
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
            {
                // OR-accumulating the XOR of each pair keeps the loop running over every byte
                // instead of stopping at the first mismatch.
                diff |= a[i] ^ b[i];
            }
            return diff == 0;
        }
    }
}
