namespace SeltaLor.Engine.Processing
{
    /// <summary>
    /// Options de pilotage d'un lot de fichiers. La concurrence n'est pas ici.
    /// </summary>
    public sealed class BatchOptions
    {
        /// <summary>
        /// Dossier de sortie de tous les artefacts produits pour ce lot (images annotées, PDF
        /// finaux).
        /// </summary>
        public string OutputDirectory { get; set; }

        /// <summary>Parcourt aussi les sous-dossiers des dossiers sélectionnés.</summary>
        public bool Recursive { get; set; } = true;

        /// <summary>
        /// Reproduit sous OutputDirectory l'arborescence de chaque fichier source par rapport à
        /// son dossier de sélection, plutôt que d'aplatir tout en haut.
        /// </summary>
        public bool PreserveTree { get; set; } = true;

        /// <summary>
        /// Motif de nommage des sorties d'images, cf. OutputNaming.ResolveFileName (tokens
        /// {name} {ext} {page} {pages} {status} {profile}, défaut « {name}-cachet »).
        /// </summary>
        public string NamingTemplate { get; set; } = OutputNaming.DefaultTemplate;

        /// <summary>
        /// true (défaut) : un fichier en échec n'interrompt pas le lot. false : le premier échec
        /// arrête l'exécution.
        /// </summary>
        public bool ContinueOnError { get; set; } = true;

        /// <summary>
        /// Ré-exécution de fichiers déjà traités : true écrase les sorties existantes, false les
        /// conserve.
        /// </summary>
        public bool Overwrite { get; set; }
    }

    /// <summary>
    /// Progression d'un lot, rapportée entre deux fichiers.
    /// </summary>
    public readonly struct BatchProgress
    {
        /// <summary>
        /// Counts and file name are stored exactly as the caller passes them; nothing here checks
        /// that FilesDone stays at or below FilesTotal.
        /// </summary>
        public int FilesDone { get; }
        public int FilesTotal { get; }
        public string CurrentFile { get; }
        public bool Cancelled { get; }

        /// <summary>
        /// Progression intra-fichier additionnelle (page par page). 0 quand elle n'est pas
        /// rapportée.
        /// </summary>
        public int PageDone { get; }
        /// <summary>
        /// Pairs with PageDone; both are 0 when the four-argument constructor is used.
        /// </summary>
        public int PageTotal { get; }

        /// <summary>
        /// Shorthand for file-level progress only: both page counters are forced to 0.
        /// </summary>
        public BatchProgress(int filesDone, int filesTotal, string currentFile, bool cancelled = false)
            : this(filesDone, filesTotal, currentFile, cancelled, 0, 0)
        {
        }

        public BatchProgress(int filesDone, int filesTotal, string currentFile, bool cancelled,
                             int pageDone, int pageTotal)
        {
            FilesDone = filesDone;
            FilesTotal = filesTotal;
            // A null file name becomes empty, so consumers can display CurrentFile without a null
            // check.
            CurrentFile = currentFile ?? string.Empty;
            Cancelled = cancelled;
            PageDone = pageDone;
            PageTotal = pageTotal;
        }
    }
}
