using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// Historique des travaux de cachetage, persisté en XML sous %APPDATA%\SELTALOR\history.xml
    /// (écriture atomique), borné à <see cref="MaxEntries"/> entrées, les plus récentes en tête.
    /// Best-effort : aucun échec ne remonte à l'appelant.
    /// </summary>
    public static class BatchHistoryService
    {
        public const int MaxEntries = 500;

        private static string FilePath
        {
            get
            {
                return System.IO.Path.Combine(PreferencesService.AppDataDir, "history.xml");
            }
        }

        public static BatchHistory Load(bool forUpdate = false)
        {
            try
            {
                // A missing or corrupt file is reported as an empty history. An unreadable one
                // (locked or denied) too, except for Append, so it can't save over the history.
                if (!File.Exists(FilePath)) return new BatchHistory();
                using (FileStream fs = File.OpenRead(FilePath))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(BatchHistory));
                    BatchHistory history = serializer.Deserialize(fs) as BatchHistory ?? new BatchHistory();
                    history.Entries = history.Entries ?? new List<BatchHistoryEntry>();
                    // Sorted by Date, newest first, so Append can insert at index 0 and trim from
                    // the end.
                    history.Entries.Sort((a, b) => b.Date.CompareTo(a.Date));
                    return history;
                }
            }
            catch (Exception e) when (forUpdate && (e is IOException || e is UnauthorizedAccessException)) { throw; }
            catch { return new BatchHistory(); }
        }

        public static void Append(BatchHistoryEntry entry)
        {
            if (entry == null) return;
            try
            {
                // Each call reloads and rewrites the whole file. There is no locking, so if two
                // Append calls overlap, one entry can be lost.
                BatchHistory history = Load(true);
                history.Entries.Insert(0, entry);
                // Trimming keeps the newest 500 entries, so entry 501 and older are dropped.
                if (history.Entries.Count > MaxEntries) history.Entries.RemoveRange(MaxEntries, history.Entries.Count - MaxEntries);
                Save(history);
            }
            catch { /* journalisation best-effort : ne casse jamais un cachetage */ }
        }

        public static void Clear()
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
        }

        private static void Save(BatchHistory history)
        {
            Directory.CreateDirectory(PreferencesService.AppDataDir);
            PreferencesService.WriteXmlAtomic(FilePath, typeof(BatchHistory), history);
        }
    }
}
