using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SeltaLor.Licensing.Keys
{
    /// <summary>
    /// Clés publiques RSA embarquées, indexées par kid.
    /// </summary>
    public sealed class EmbeddedPublicKeys : IPublicKeyProvider
    {
        /// <summary>Modules RSA publics (base64) par kid.</summary>
        private static readonly Dictionary<string, string> ModulusByKid = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "zaltetia-2026-07", "1r10teRZKcOP8O5oKL2fGrRJi6efOZvOfA8rqSnPJA1qc5CodfQPT2+DrN9Du+0l4mfKI+dWJ352Z+/AYOcTvpEohXVPXXx7TqCUQOOLBAK7rnLC+8IhEe2sq7pAZzJiEE+6wNxMotdkaNGlsCfMDmdkXnDcsu5eDsZ7hMKQ/+WZZGJ13GCCLHtX7TSzn8vxvsOTca5Z5kvEJKCI5zIHV7M4Uc8nuc2DNHUskgZfm1BX9Wo2vG4NxQYxBptVq25VYxLrNG349dJBFY2HN6NFmrrB1ve+k1tDOC355wD201mjmBcj22Uu9sgqb+F4mWvKg/AmHwBAAe5H8+BgQLJraIGI9MQj+tlbUzKAYLhPyisxwqx/IDJbDrMcWmdI3z7RUZmWSfmmCxv6YD5NGR4nAmHuO4sjs9cmYia12cGtEM1MsCZzKR0fVsevoVyClIvGuPPJqjGVGFez0bk2fdLjgOl0weBfgkGsrKxmOIa36UQsiPaQPbnN6Q92rtXVcafb" }
        };

        /// <summary>
        /// Shared by every key returned; the big-endian bytes 01 00 01 encode the exponent 65537.
        /// </summary>
        private static readonly byte[] Exponent65537 = new byte[] { 1, 0, 1 };

        public static IEnumerable<string> KnownKids => ModulusByKid.Keys;

        public bool TryGet(string kid, out RSAParameters publicKey)
        {
            publicKey = default;
            if (kid == null) return false;
            // An unknown kid, or an entry with an empty modulus, returns false and leaves a
            // default RSAParameters.
            if (!ModulusByKid.TryGetValue(kid, out var b64) || string.IsNullOrEmpty(b64)) return false;
            // A new modulus array is decoded on each call, so callers never share it.
            publicKey = new RSAParameters { Modulus = Convert.FromBase64String(b64), Exponent = Exponent65537 };
            return true;
        }
    }

    /// <summary>Liste fixe de kids révoqués, fournie à la construction.</summary>
    public sealed class DefaultRevokedKids : IRevokedKids
    {
        private readonly HashSet<string> _revoked;
        public DefaultRevokedKids(IEnumerable<string> revokedKids = null)
        {
            _revoked = new HashSet<string>(StringComparer.Ordinal);
            if (revokedKids != null)
                foreach (var k in revokedKids) _revoked.Add(k);
        }
        /// <summary>
        /// Null is never revoked; matching is ordinal and case-sensitive.
        /// </summary>
        public bool IsRevoked(string kid) => kid != null && _revoked.Contains(kid);
    }

    /// <summary>
    /// Ensemble de kids révoqués <b>mutable en runtime</b> (p. ex. reçu du serveur en revalidation).
    /// Thread-safe ; dédupliqué ordinal ; <b>protège le kid actif</b> :
    /// le kid passé en <c>protectKid</c> n'est jamais ajouté.
    /// </summary>
    public sealed class MutableRevokedKids : IRevokedKids
    {
        /// <summary>Plafond dur du nombre de kids distincts tenus en mémoire.</summary>
        private const int MaxKids = 512;

        private readonly HashSet<string> _revoked;
        private readonly object _lock = new object();

        public MutableRevokedKids(IEnumerable<string> seed = null)
        {
            _revoked = new HashSet<string>(StringComparer.Ordinal);
            // Null or empty seeds are skipped, matching what AddRange ignores.
            if (seed != null) foreach (var k in seed) { if (!string.IsNullOrEmpty(k)) _revoked.Add(k); }
        }

        /// <summary>
        /// Reads take the same lock as AddRange because HashSet is not safe for concurrent read and
        /// write.
        /// </summary>
        public bool IsRevoked(string kid) { if (kid == null) return false; lock (_lock) return _revoked.Contains(kid); }

        /// <summary>
        /// Ajoute une liste de kids. Le <c>protectKid</c> (kid actif du jeton en
        /// cours) n'est pas ajouté. Plafonne le total à
        /// <see cref="MaxKids"/>. Retourne true si la vue a changé.
        /// </summary>
        public bool AddRange(IEnumerable<string> kids, string protectKid = null)
        {
            if (kids == null) return false;
            bool changed = false;
            lock (_lock)
            {
                foreach (var k in kids)
                {
                    if (string.IsNullOrEmpty(k)) continue;
                    // Keeps a revocation list from disabling the kid of the token currently in
                    // use; comparison is ordinal.
                    if (protectKid != null && string.Equals(k, protectKid, StringComparison.Ordinal)) continue;
                    // Once 512 distinct kids are held, new ones are silently dropped while
                    // already-known ones still count as present.
                    if (_revoked.Count >= MaxKids && !_revoked.Contains(k)) continue;
                    if (_revoked.Add(k)) changed = true;
                }
            }
            return changed;
        }

        /// <summary>Snapshot trié ordinal (audit).</summary>
        public string[] Snapshot()
        {
            // Copied and sorted under the lock, so the array is a consistent view that later
            // additions do not affect.
            lock (_lock) { var a = new string[_revoked.Count]; _revoked.CopyTo(a); Array.Sort(a, StringComparer.Ordinal); return a; }
        }
    }

    /// <summary>Liste baseline des kids révoqués embarquée (v1 : aucun).</summary>
    public static class EmbeddedRevokedKids
    {
        /// <summary>
        /// Empty array; pass it as a seed to start with no revoked kids.
        /// </summary>
        public static readonly string[] Baseline = new string[0];
    }
}
