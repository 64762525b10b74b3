using System;
using System.IO;
using System.Text;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;

namespace SeltaLor.Engine.Processing
{
    /// <summary>
    /// Nommage générique des sorties : les noms sont dérivés du nom source, de la page, du
    /// statut et, si l'appelant le fournit, du profil (jeton optionnel {profile}).
    /// </summary>
    public static class OutputNaming
    {
        /// <summary>
        /// Motif de nommage par défaut ({name}-cachet, sans extension — l'extension du
        /// format de sortie est ajoutée par ResolveFileName).
        /// </summary>
        public const string DefaultTemplate = "{name}-cachet";

        /// <summary>Jeton court du statut de placement.</summary>
        public static string StatusToken(PlacementStatus status)
        {
            switch (status)
            {
                case PlacementStatus.PlacedFullSize: return "full";
                case PlacementStatus.PlacedReducedSize: return "reduced";
                case PlacementStatus.ManualPlacementRequired: return "manual";
                // PlacedLeastDense and any other unlisted status map to "na".
                default: return "na";
            }
        }

        public static string ResolveFileName(
            string template,
            string sourcePath,
            int pageIndexZeroBased,
            int pageCount,
            PlacementStatus status,
            OutputImageFormat format,
            string profileName = null)
        {
            // A blank template falls back to the default rather than producing a name made only of
            // the extension.
            if (string.IsNullOrWhiteSpace(template)) template = DefaultTemplate;
            if (sourcePath == null) throw new ArgumentNullException(nameof(sourcePath));
            // pageCount must be positive because DigitsFor and the {pages} token depend on it; the
            // page index itself is not checked.
            if (pageCount <= 0) throw new ArgumentOutOfRangeException(nameof(pageCount));

            string name = Path.GetFileNameWithoutExtension(sourcePath) ?? "document";
            string ext = (format == OutputImageFormat.Original
                ? OutputImageFormatExtensions.FromExtension(Path.GetExtension(sourcePath))
                : format).FileExtension();
            int page1 = pageIndexZeroBased + 1;
            // The check runs on the raw template, so "{page2}" or "{pages}" also suppress the
            // implicit suffix. For example, template "{name}" with 12 pages, index 2 and PNG
            // output gives "scan-p03.png".
            bool templateHasPageToken = ContainsToken(template, "page");

            string result = Expand(template, name, ext, page1, pageCount, status, profileName ?? "");

            // N'ajoute le suffixe -p## implicite que pour des documents multi-pages ET un
            // motif qui n'exprime pas déjà la page lui-même.
            if (pageCount > 1 && !templateHasPageToken)
                result = result + "-p" + page1.ToString("D" + DigitsFor(pageCount));

            return result + ext;
        }

        private static string Expand(string template, string name, string ext, int page1, int pageCount,
                                     PlacementStatus status, string profileName)
        {
            var sb = new StringBuilder(template.Length + 16);
            int i = 0;
            while (i < template.Length)
            {
                char c = template[i];
                if (c == '{')
                {
                    // A '{' with no closing brace gives close = -1, so the brace is copied
                    // literally.
                    int close = template.IndexOf('}', i + 1);
                    if (close > i)
                    {
                        // The token is trimmed and lower-cased, so "{ Name }" resolves the same as
                        // "{name}".
                        string token = template.Substring(i + 1, close - i - 1).Trim().ToLowerInvariant();
                        sb.Append(ResolveToken(token, name, ext, page1, pageCount, status, profileName));
                        i = close + 1;
                        continue;
                    }
                }

                sb.Append(c);
                i++;
            }

            // Sanitizing after expansion also cleans separators that arrive through the name or
            // profile values.
            return Sanitize(sb.ToString());
        }

        private static string ResolveToken(string token, string name, string ext, int page1, int pageCount,
                                           PlacementStatus status, string profileName)
        {
            switch (token)
            {
                case "name": return name;
                case "ext": return ext;
                case "page": return page1.ToString();
                case "page2": return page1.ToString("D2");
                case "page3": return page1.ToString("D3");
                case "pages": return pageCount.ToString();
                case "status": return StatusToken(status);
                case "profile": return profileName ?? "";
                default:
                    // Jeton inconnu : conservé tel quel dans la sortie (visible et corrigible
                    // par un appelant plutôt que de produire un nom silencieusement faux).
                    return "{" + token + "}";
            }
        }

        private static bool ContainsToken(string template, string token) =>
            template.IndexOf("{" + token, StringComparison.OrdinalIgnoreCase) >= 0;

        private static int DigitsFor(int pageCount)
        {
            int digits = 1;
            int n = pageCount;
            while (n >= 10) { n /= 10; digits++; }
            // The minimum width is 2: 5 pages give p01, and 150 pages give p001.
            return Math.Max(2, digits);
        }

        /// <summary>
        /// Retire les caractères interdits dans un nom de fichier (y compris les séparateurs de
        /// répertoire) pour ne jamais écrire hors du dossier de sortie nommé par l'appelant.
        /// </summary>
        private static string Sanitize(string s)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                bool bad = false;
                for (int i = 0; i < invalid.Length; i++)
                    if (invalid[i] == c) { bad = true; break; }
                sb.Append(bad ? '_' : c);
            }

            string result = sb.ToString().Trim();
            // A result that is blank after trimming becomes "document".
            return result.Length == 0 ? "document" : result;
        }
    }
}
