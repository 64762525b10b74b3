/*
 * Keeps track of the UI language and applies it by swapping one string dictionary inside the
 * application's merged resource dictionaries. Normalize reduces any input to one of four codes,
 * with "fr" as the fallback. Load uses that code to build a relative
 * "Resources/Strings.<code>.xaml" Uri, replaces the first merged dictionary whose source matches,
 * and records the code. SetLanguage then updates the FlowDirection of each open window and raises
 * LanguageChanged. L and F look up text by key in the application resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// Langues de l'IHM (FR existant, EN, ES, AR). UI-only : aucun impact moteur/licence.
    /// La langue se charge en remplaçant le ResourceDictionary de langue fusionné dans
    /// Application.Resources.MergedDictionaries (les styles DynamicResource se re-résolvent).
    /// </summary>
    public sealed class LanguageOption
    {
        public LanguageOption(string code, string nativeName) { Code = code; NativeName = nativeName; }
        public string Code { get; }
        public string NativeName { get; }
        /// <summary>
        /// Upper-cased code, for example "es" gives "ES".
        /// </summary>
        public string Short => Code.ToUpperInvariant();
        /// <summary>
        /// Same as Short, except "ar", which gets a fixed single-character label instead of "AR".
        /// </summary>
        public string Chip => Code == "ar" ? "ع" : Code.ToUpperInvariant();
    }

    public static class LocalizationManager
    {
        /// <summary>
        /// These codes must stay in step with Normalize, which hard-codes the same four; a code
        /// added here alone would still load French.
        /// </summary>
        public static readonly IReadOnlyList<LanguageOption> Languages = new[]
        {
            new LanguageOption("fr", "Français"),
            new LanguageOption("en", "English"),
            new LanguageOption("es", "Español"),
            new LanguageOption("ar", "العربية")
        };

        /// <summary>
        /// Starts as "fr", so Current and FlowDirection are valid before Initialize runs.
        /// </summary>
        private static string _current = "fr";
        public static string Current => _current;
        /// <summary>
        /// Read from _current on every access; only "ar" yields RightToLeft.
        /// </summary>
        public static FlowDirection FlowDirection => _current == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        /// <summary>Déclenché après changement de langue, l'UI reconstruit les textes dynamiques.</summary>
        public static event Action LanguageChanged;

        /// <summary>
        /// Unlike SetLanguage, this neither touches open windows nor raises LanguageChanged.
        /// </summary>
        public static void Initialize(string code) => Load(code);

        public static void SetLanguage(string code)
        {
            // Compared after normalisation: " EN " while "en" is current is a no-op, and so is
            // "de" while "fr" is current.
            if (Normalize(code) == _current) return;
            Load(code);
            Application app = Application.Current;
            if (app != null)
            {
                // Runs after Load, so FlowDirection already reflects the new code.
                foreach (Window w in app.Windows)
                    w.FlowDirection = FlowDirection;
            }
            // Raised last, so handlers see the new dictionary and the new Current.
            LanguageChanged?.Invoke();
        }

        private static void Load(string code)
        {
            code = Normalize(code);
            Application app = Application.Current;
            // Without a running Application, only _current changes and no dictionary is loaded.
            if (app != null)
            {
                ResourceDictionary dict = new ResourceDictionary { Source = new Uri("Resources/Strings." + code + ".xaml", UriKind.Relative) };
                // Only the first matching dictionary is removed; it goes before the add so the old
                // strings cannot shadow the new ones.
                ResourceDictionary old = app.Resources.MergedDictionaries.FirstOrDefault(IsLangDict);
                if (old != null) app.Resources.MergedDictionaries.Remove(old);
                app.Resources.MergedDictionaries.Add(dict);
            }
            _current = code;
        }

        /// <summary>Texte localisé par clé. Repli défensif sur la clé si absente (jamais de crash UI).</summary>
        public static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;

        /// <summary>
        /// If formatting throws, for example when a placeholder index exceeds args, the unformatted
        /// text is returned instead.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            try { return string.Format(L(key), args); }
            catch { return L(key); }
        }

        /// <summary>
        /// Matches case-insensitively anywhere in the Source string, so the relative Uris built by
        /// Load are found again.
        /// </summary>
        private static bool IsLangDict(ResourceDictionary d) =>
            d?.Source != null && d.Source.OriginalString.IndexOf("Resources/Strings.", StringComparison.OrdinalIgnoreCase) >= 0;

        private static string Normalize(string code)
        {
            // Null becomes "fr", and input is trimmed and lower-cased, so " AR " gives "ar"; any
            // other code falls back to "fr".
            code = (code ?? "fr").Trim().ToLowerInvariant();
            return code == "en" || code == "es" || code == "ar" ? code : "fr";
        }
    }
}
