using System;
using System.Collections.Generic;
using System.Linq;
using SeltaLor.Engine.Modules;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// Modèle des profils nommés de cachet réutilisables, distinct de <see cref="UserPreferences"/>
    /// (réglages courants de session). Normalized() garantit au moins un profil.
    /// </summary>
    public sealed class ProfilesModel
    {
        /// <summary>Profils nommés disponibles, au moins un exigé par Normalized().</summary>
        public List<StampProfile> Profiles { get; set; } = new List<StampProfile>();

        /// <summary>Nom du profil par défaut.</summary>
        public string DefaultProfileName { get; set; } = "Profil par défaut";

        /// <summary>Modèle d'usine : un seul profil d'usine, marqué par défaut.</summary>
        public static ProfilesModel Factory()
        {
            StampProfile one = StampProfile.Factory();
            return new ProfilesModel { Profiles = new List<StampProfile> { one }, DefaultProfileName = one.Name };
        }

        /// <summary>Profil marqué par défaut, premier de la liste sinon un factory si la liste est vide.</summary>
        public StampProfile ActiveDefault()
        {
            if (Profiles != null && Profiles.Count > 0)
            {
                // The default profile is matched ignoring case, like Exists and Normalized.
                var byName = Profiles.FirstOrDefault(p => p != null && string.Equals(p.Name, DefaultProfileName, StringComparison.OrdinalIgnoreCase));
                // First() throws if every entry is null. Only Normalized() removes null entries.
                return byName ?? Profiles.First(p => p != null);
            }
            return StampProfile.Factory();
        }

        /// <summary>True si un profil porte ce nom (correspondance ordinale insensible à la casse).</summary>
        public bool Exists(string name) => Profiles != null && Profiles.Any(p => p != null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Garantit un modèle valide avant utilisation ou sauvegarde : liste non vide, noms uniques
        /// par suffixe " 2", " 3"… (insensible à la casse), repli sur « Profil » si le nom est vide,
        /// profil par défaut ramené au premier profil s'il n'existe plus. Retourne this.
        /// </summary>
        public ProfilesModel Normalized()
        {
            // Null entries are removed first, so the loops below can dereference every profile.
            Profiles = (Profiles ?? new List<StampProfile>()).Where(p => p != null).ToList();
            if (Profiles.Count == 0)
            {
                Profiles.Add(StampProfile.Factory());
            }
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (StampProfile p in Profiles)
            {
                // Names are trimmed before the uniqueness check, so "A" and " a " collide and the
                // second becomes "a 2".
                string baseName = string.IsNullOrWhiteSpace(p.Name) ? "Profil" : p.Name.Trim();
                string candidate = baseName;
                int n = 2;
                // Example: three profiles named "X" become "X", "X 2" and "X 3". A later, real "X
                // 2" is then renamed "X 2 2".
                while (!taken.Add(candidate))
                {
                    candidate = baseName + " " + n;
                    n++;
                }
                p.Name = candidate;
            }
            foreach (StampProfile p in Profiles)
            {
                // This runs after the renaming step, for every profile.
                p.EnsureRefIds();
            }
            // Exists ignores case, so a default name that differs only by case is kept unchanged.
            if (string.IsNullOrEmpty(DefaultProfileName) || !Exists(DefaultProfileName))
            {
                DefaultProfileName = Profiles[0].Name;
            }
            return this;
        }

        /// <summary>Copie profonde (ne mute jamais les Profils du modèle source).</summary>
        public ProfilesModel Clone() => new ProfilesModel
        {
            Profiles = (Profiles ?? new List<StampProfile>()).Where(p => p != null).Select(p => p.Clone()).ToList(),
            DefaultProfileName = DefaultProfileName
        };
    }
}
