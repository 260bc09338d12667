// Stand-in for the game's languages (RoR2.Language): a language is its name and its strings by
// token, and one of them is current.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        private readonly string name;
        private readonly Dictionary<string, string> strings;

        public Language(string name, Dictionary<string, string> strings)
        {
            this.name = name;
            this.strings = strings;
        }

        public static event Action onCurrentLanguageChanged;

        public static Language currentLanguage { get; private set; }

        // Empty when no language is current.
        public static string currentLanguageName => currentLanguage == null ? "" : currentLanguage.name;

        // Makes a language, or none, current, as the game does when the player picks one.
        public static void SetCurrentLanguage(Language language)
        {
            currentLanguage = language;
            onCurrentLanguageChanged?.Invoke();
        }

        // This language's string for the token, or the token itself when it has none.
        public string GetLocalizedStringByToken(string token)
        {
            return strings.TryGetValue(token, out string text) ? text : token;
        }
    }
}
