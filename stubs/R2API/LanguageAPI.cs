// Stand-in for R2API's LanguageAPI: token dictionaries pushed into the game's languages by name.
using System.Collections.Generic;
using RoR2;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(Dictionary<string, string> tokenDictionary)
        {
            Add(tokenDictionary, null);
        }

        public static void Add(Dictionary<string, string> tokenDictionary, string language)
        {
            if (tokenDictionary == null)
                return;
            // No language means English only here; R2API applies such tokens to every language.
            Language target = Language.GetOrCreate(string.IsNullOrEmpty(language) ? "en" : language);
            foreach (KeyValuePair<string, string> pair in tokenDictionary)
                target.SetStringByToken(pair.Key, pair.Value);
        }
    }
}
