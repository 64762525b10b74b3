using System.Security.Cryptography;

namespace SeltaLor.Licensing.Keys
{
    /// <summary>
    /// Fournit une cle PUBLIQUE selon le kid. Retourne false pour un kid inconnu.
    /// </summary>
    public interface IPublicKeyProvider
    {
        /// <summary>
        /// False for an unknown kid; publicKey holds no usable key in that case.
        /// </summary>
        bool TryGet(string kid, out RSAParameters publicKey);
    }
}
