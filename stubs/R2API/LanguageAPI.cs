// Stand-in for R2API's LanguageAPI: token dictionaries per language, pushed into the game's languages and pushed again once the game has loaded.
using System.Collections.Generic;
using RoR2;

namespace R2API
{
    public static class LanguageAPI
    {
        private static readonly Dictionary<string, Dictionary<string, string>> tokensByLanguage = new Dictionary<string, Dictionary<string, string>>();
        private static bool hooked;

        public static void Add(Dictionary<string, string> tokenDictionary)
        {
            Add(tokenDictionary, null);
        }

        public static void Add(Dictionary<string, string> tokenDictionary, string language)
        {
            if (tokenDictionary == null)
                return;
            string name = string.IsNullOrEmpty(language) ? "en" : language;
            if (!tokensByLanguage.TryGetValue(name, out Dictionary<string, string> tokens))
                tokensByLanguage[name] = tokens = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in tokenDictionary)
                tokens[pair.Key] = pair.Value;
            Apply(name, tokenDictionary);
            if (!hooked)
            {
                hooked = true;
                RoR2Application.onLoad += ApplyAll;
            }
        }

        private static void ApplyAll()
        {
            foreach (KeyValuePair<string, Dictionary<string, string>> pair in tokensByLanguage)
                Apply(pair.Key, pair.Value);
        }

        private static void Apply(string name, Dictionary<string, string> tokens)
        {
            Language language = Language.GetOrCreate(name);
            foreach (KeyValuePair<string, string> pair in tokens)
                language.SetStringByToken(pair.Key, pair.Value);
        }
    }
}
