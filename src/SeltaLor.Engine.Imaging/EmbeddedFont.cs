using System;
using System.IO;
using System.Reflection;
using SixLabors.Fonts;

namespace SeltaLor.Engine.Imaging
{
    /// <summary>
    /// Police embarquée (DejaVu Sans). Une seule copie partagée, évite un balayage
    /// des polices système (lent dans un conteneur).
    /// </summary>
    internal static class EmbeddedFont
    {
        /// <summary>
        /// Lazy defers loading the embedded resource to first use and, in its default thread-safe
        /// mode, runs Load only once even when several threads race on first access.
        /// </summary>
        private static readonly Lazy<FontFamily> _family = new Lazy<FontFamily>(Load);

        public static FontFamily Family
        {
            get { return _family.Value; }
        }

        private static FontFamily Load()
        {
            FontCollection collection = new FontCollection();
            Assembly asm = typeof(EmbeddedFont).Assembly;
            const string resourceName = "SeltaLor.Engine.Imaging.Fonts.DejaVuSans.ttf";
            using (Stream stream = asm.GetManifestResourceStream(resourceName)
                   ?? throw new InvalidOperationException("Police embarquée DejaVuSans.ttf introuvable."))
            {
                // The collection is local, so the returned family is the only reference kept; a
                // missing resource surfaces on first use as the exception above.
                return collection.Add(stream);
            }
        }
    }
}
