// Stand-in for the game's Language (RoR2): languages by name with their token tables, the language folders collected at load, the current language and English fallback.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RoR2
{
    public class Language
    {
        public static event Action<List<string>> collectLanguageRootFolders;

        static readonly Dictionary<string, Language> _languages = new Dictionary<string, Language>();

        public readonly string name;
        public string selfName;
        readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        Language(string name)
        {
            this.name = name;
            selfName = name;
        }

        public static Language english => GetOrCreate("en");

        public static Language currentLanguage { get; private set; }

        public static IEnumerable<Language> GetAllLanguages() => _languages.Values;

        public static Language FindLanguageByName(string name)
        {
            _languages.TryGetValue(name ?? "", out var language);
            return language;
        }

        public static Language GetOrCreate(string name)
        {
            if (!_languages.TryGetValue(name, out var language)) _languages[name] = language = new Language(name);
            return language;
        }

        public static void SetCurrentLanguage(string name)
        {
            currentLanguage = FindLanguageByName(name) ?? english;
        }

        public void SetStringByToken(string token, string value)
        {
            _strings[token] = value;
        }

        public bool TokenIsRegistered(string token) => _strings.ContainsKey(token);

        public string GetLocalizedStringByToken(string token) =>
            _strings.TryGetValue(token, out var value) ? value : token;

        public static string GetString(string token)
        {
            if (token == null) return null;
            var current = currentLanguage ?? english;
            if (current.TokenIsRegistered(token)) return current.GetLocalizedStringByToken(token);
            return english.GetLocalizedStringByToken(token);
        }

        // Every subfolder of a root folder is a language named after the folder; its
        // language.json gives the name the language calls itself.
        public static void CollectLanguages()
        {
            var roots = new List<string>();
            collectLanguageRootFolders?.Invoke(roots);
            foreach (var root in roots)
            {
                if (!Directory.Exists(root)) continue;
                foreach (var dir in Directory.GetDirectories(root))
                {
                    var language = GetOrCreate(Path.GetFileName(dir));
                    string meta = Path.Combine(dir, "language.json");
                    // Only language.json is read in this stub, and only its selfname; the game
                    // also loads the folder's other json files into the token table, so here
                    // tokens stay unset until SetStringByToken is called.
                    if (!File.Exists(meta)) continue;
                    try
                    {
                        var selfName = JObject.Parse(File.ReadAllText(meta))["language"]?["selfname"];
                        if (selfName != null) language.selfName = (string)selfName;
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"Language file {meta} could not be read: {e.Message}");
                    }
                }
            }
            if (currentLanguage == null) currentLanguage = english;
        }
    }
}
