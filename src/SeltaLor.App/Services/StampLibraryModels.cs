using System.Collections.Generic;
using SeltaLor.Engine.Imaging;

namespace SeltaLor.App.Services
{
    /// <summary>Cachet personnalisé de la bibliothèque (identifiant, nom affiché, fichier image).</summary>
    public sealed class CustomStamp
    {
        /// <summary>
        /// Defaults are empty strings rather than null, so both new and deserialized instances
        /// never hold null.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string FileName { get; set; } = "";
    }

    /// <summary>Index persisté de la bibliothèque des cachets personnalisés.</summary>
    public sealed class StampLibraryIndex
    {
        public List<CustomStamp> Stamps { get; set; } = new List<CustomStamp>();
    }

    /// <summary>Cachet résolu : visuel prêt à l'emploi et nom associé.</summary>
    public sealed class ResolvedStamp
    {
        /// <summary>
        /// Nothing is validated here, so both visual and name are stored as given.
        /// </summary>
        public ResolvedStamp(PageRaster visual, string name)
        {
            Visual = visual;
            Name = name;
        }

        public PageRaster Visual { get; }
        public string Name { get; }
    }
}
