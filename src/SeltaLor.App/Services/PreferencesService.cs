/*
 * Stores user preferences, stamp profiles and capability state as XML files in a per-user folder
 * under ApplicationData. Each loader deserialises with XmlSerializer and falls back to a default
 * on a missing file, a wrong root type or any exception. Each saver first creates the folder, then
 * goes through WriteXmlAtomic, which serialises to a uniquely named temporary file beside the
 * target and swaps it in. The batch history store uses AppDataDir and WriteXmlAtomic as well.
 * LoadProfiles also writes a factory model whenever no profile model could be deserialised.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using SeltaLor.Engine.Imaging.Modules;
using SeltaLor.Engine.Modules;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// Préférences utilisateur persistées (XML sous %APPDATA%\SELTALOR), best-effort :
    /// tout échec de lecture/écriture repli sur les défauts sans crasher l'hôte.
    /// </summary>
    public static class PreferencesService
    {
        /// <summary>
        /// Recomputed on every access and never created here, so every saver calls CreateDirectory
        /// before writing.
        /// </summary>
        public static string AppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELTALOR");
        private static string FilePath => Path.Combine(AppDataDir, "preferences.xml");

        public static UserPreferences Load()
        {
            try
            {
                // A missing file yields the defaults, and nothing is written back.
                if (!File.Exists(FilePath))
                {
                    return UserPreferences.Default;
                }
                using (FileStream fs = File.OpenRead(FilePath))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UserPreferences));
                    Object obj = serializer.Deserialize(fs);
                    // A file whose root does not deserialise to UserPreferences also yields the
                    // defaults.
                    return (obj as UserPreferences) ?? UserPreferences.Default;
                }
            }
            catch
            {
                return UserPreferences.Default;
            }
        }
        private static string ProfilesFilePath => Path.Combine(AppDataDir, "profiles.xml");
        private static string CapabilitiesFilePath => Path.Combine(AppDataDir, "capabilities.xml");

        /// <summary>Sérialise sur un fichier temporaire du même dossier puis le substitue (écriture atomique).</summary>
        internal static void WriteXmlAtomic(string path, Type type, Object model)
        {
            // The "N" format gives 32 hex digits, so two writers never share a temporary name.
            // Keeping the file in the same folder keeps Replace and Move on one volume.
            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream fs = File.Create(tempPath))
                {
                    XmlSerializer serializer = new XmlSerializer(type);
                    serializer.Serialize(fs, model);
                }
                if (File.Exists(path))
                {
                    // The null backup argument means no backup copy is kept. If Replace is
                    // unsupported or fails with an IOException, the existing file is deleted and
                    // the temporary file is moved in its place.
                    try { File.Replace(tempPath, path, null); }
                    catch (PlatformNotSupportedException) { File.Delete(path); File.Move(tempPath, path); }
                    catch (IOException) { File.Delete(path); File.Move(tempPath, path); }
                }
                else File.Move(tempPath, path);
            }
            catch
            {
                // A failure during cleanup is swallowed, so the original exception is the one
                // rethrown.
                try { if (File.Exists(tempPath)) { File.Delete(tempPath); } } catch { }
                // Rethrown so the caller decides; Save, SaveProfiles and SaveCapabilities all
                // swallow it.
                throw;
            }
        }

        public static void Save(UserPreferences prefs)
        {
            if (prefs == null)
            {
                // Null is ignored and nothing is written.
                return;
            }
            try
            {
                Directory.CreateDirectory(AppDataDir);
                WriteXmlAtomic(FilePath, typeof(UserPreferences), prefs);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Charge le modèle des profils de cachet (%APPDATA%\SELTALOR\profiles.xml). Jamais
        /// d'exception : si le fichier est illisible, retourne un modèle d'usine valide. Si le
        /// fichier est absent ou vide, crée le modèle d'usine, y insère en tête le profil issu des
        /// préférences héritées (<paramref name="legacyForMigration"/>, si fourni) puis le sauvegarde.
        /// Le modèle retourné est Normalized().
        /// </summary>
        public static ProfilesModel LoadProfiles(UserPreferences legacyForMigration = null)
        {
            try
            {
                if (File.Exists(ProfilesFilePath))
                {
                    using (FileStream fs = File.OpenRead(ProfilesFilePath))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(ProfilesModel));
                        object obj = serializer.Deserialize(fs);
                        ProfilesModel loaded = obj as ProfilesModel;
                        // A file whose root is not a ProfilesModel falls through to the factory
                        // path below, which then saves over it.
                        if (loaded != null)
                        {
                            return loaded.Normalized();
                        }
                    }
                }
            }
            catch
            {
                // An unreadable or corrupt file returns a factory model without saving, so the
                // existing file is left in place.
                return ProfilesModel.Factory();
            }

            ProfilesModel model = ProfilesModel.Factory();
            if (legacyForMigration != null)
            {
                StampProfile migrated = StampProfile.FromUserPreferences(legacyForMigration);
                // Inserted at index 0, so Normalized keeps this profile's name. If it clashes with
                // the factory profile's name, the factory profile becomes "<name> 2" and the
                // default still points to the migrated profile.
                model.Profiles.Insert(0, migrated);
                model.DefaultProfileName = migrated.Name;
            }
            // The result is ignored, so the model is returned even when writing fails.
            SaveProfiles(model);
            // Normalized mutates and returns the same instance, so this call also covers a
            // SaveProfiles that failed before normalising.
            return model.Normalized();
        }

        /// <summary>Sauvegarde le modèle des profils normalisé. Retourne true si l'écriture a réussi. Best-effort.</summary>
        public static bool SaveProfiles(ProfilesModel model)
        {
            if (model == null)
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(AppDataDir);
                // Normalized mutates the caller's model itself, not a copy, before it is written.
                WriteXmlAtomic(ProfilesFilePath, typeof(ProfilesModel), model.Normalized());
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static SeltaLor.App.Capabilities.CapabilitiesState LoadCapabilities()
        {
            try
            {
                if (System.IO.File.Exists(CapabilitiesFilePath))
                {
                    using (System.IO.FileStream fs = System.IO.File.OpenRead(CapabilitiesFilePath))
                    {
                        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(SeltaLor.App.Capabilities.CapabilitiesState));
                        object obj = serializer.Deserialize(fs);
                        // Any other deserialised type falls through to a new, empty state.
                        if (obj is SeltaLor.App.Capabilities.CapabilitiesState s) return s;
                    }
                }
            }
            catch { /* best-effort */ }
            return new SeltaLor.App.Capabilities.CapabilitiesState();
        }

        public static void SaveCapabilities(SeltaLor.App.Capabilities.CapabilitiesState state)
        {
            if (state == null) return;
            try
            {
                System.IO.Directory.CreateDirectory(AppDataDir);
                WriteXmlAtomic(CapabilitiesFilePath, typeof(SeltaLor.App.Capabilities.CapabilitiesState), state);
            }
            catch { /* best-effort */ }
        }
    }
}
