// Stand-in for the game's developer console (RoR2.Console, RoR2.ConVar): command catalog, convars and the submit path that runs a typed line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace RoR2.ConVar
{
    public abstract class BaseConVar
    {
        public readonly string name;
        public readonly ConVarFlags flags;
        public readonly string defaultValue;
        public readonly string helpText;

        protected BaseConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
        {
            this.name = name;
            this.flags = flags;
            this.defaultValue = defaultValue;
            this.helpText = helpText;
        }

        public abstract void SetString(string newValue);

        public abstract string GetString();
    }

    public class FloatConVar : BaseConVar
    {
        public float value;

        public FloatConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
            : base(name, flags, defaultValue, helpText)
        {
            SetString(defaultValue);
        }

        public override void SetString(string newValue)
        {
            if (float.TryParse(newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) value = v;
        }

        public override string GetString() => value.ToString(CultureInfo.InvariantCulture);
    }
}

namespace RoR2
{
    [Flags]
    public enum ConVarFlags
    {
        None = 0,
        Archive = 16
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public string commandName;

        public int Count => userArgs?.Count ?? 0;

        public string this[int i] => userArgs[i];
    }

    public class Console : MonoBehaviour
    {
        public delegate void ConCommandDelegate(ConCommandArgs args);

        class ConCommand
        {
            public ConVarFlags flags;
            public string helpText;
            public ConCommandDelegate action;
        }

        public static Console instance { get; private set; }

        private bool loadingIsComplete;
        /// <summary>
        /// Nothing in this stub adds to this catalog, so a typed command never runs an action and
        /// its name falls through to the convar lookup; the game fills the catalog from methods
        /// marked with ConCommandAttribute.
        /// </summary>
        private readonly Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>();
        private readonly Dictionary<string, RoR2.ConVar.BaseConVar> allConVars = new Dictionary<string, RoR2.ConVar.BaseConVar>();

        void Awake()
        {
            instance = this;
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        // The game's own convars, then the end of the load.
        public void Load()
        {
            RegisterConVar(new RoR2.ConVar.FloatConVar("volume_master", ConVarFlags.Archive, "100", "The master volume of the game audio, from 0 to 100."));
            RegisterConVar(new RoR2.ConVar.FloatConVar("volume_sfx", ConVarFlags.Archive, "100", "The volume of sound effects, from 0 to 100."));
            loadingIsComplete = true;
        }

        public void RegisterConVar(RoR2.ConVar.BaseConVar conVar)
        {
            allConVars[conVar.name.ToLowerInvariant()] = conVar;
        }

        public RoR2.ConVar.BaseConVar FindConVar(string name)
        {
            allConVars.TryGetValue(name.ToLowerInvariant(), out var conVar);
            return conVar;
        }

        // The console's submit path: the line is split into commands at ';' and line breaks, each
        // split into words (double quotes keep spaces); a command runs its action, a convar name
        // with a value sets it and without one prints it.
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            Debug.Log("] " + cmd);
            foreach (var words in Lex(cmd ?? ""))
            {
                if (words.Count == 0) continue;
                string name = words[0].ToLowerInvariant();
                words.RemoveAt(0);
                if (concommandCatalog.TryGetValue(name, out var command))
                {
                    try
                    {
                        command.action(new ConCommandArgs { userArgs = words, commandName = name });
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"Command \"{name}\" failed: {e}");
                    }
                }
                else if (allConVars.TryGetValue(name, out var conVar))
                {
                    if (words.Count > 0) conVar.SetString(words[0]);
                    else Debug.Log($"\"{conVar.name}\" = \"{conVar.GetString()}\"\n{conVar.helpText}");
                }
                else
                {
                    Debug.Log($"Command \"{name}\" not found.");
                }
            }
        }

        static List<List<string>> Lex(string line)
        {
            var commands = new List<List<string>> { new List<string>() };
            var word = new StringBuilder();
            bool quoted = false, inWord = false;
            foreach (char c in line + "\n")
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    inWord = true;
                }
                else if (!quoted && (char.IsWhiteSpace(c) || c == ';'))
                {
                    if (inWord) commands[commands.Count - 1].Add(word.ToString());
                    word.Clear();
                    inWord = false;
                    if (c == ';' || c == '\n') commands.Add(new List<string>());
                }
                else
                {
                    word.Append(c);
                    inWord = true;
                }
            }
            return commands;
        }
    }
}
