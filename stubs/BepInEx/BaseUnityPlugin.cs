// Stand-in for the loader's plugin base class and attributes (BepInEx): a MonoBehaviour with its own log source and config file.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        /// <summary>
        /// Both arguments are dropped, and the enum lacks SoftDependency; BepInEx keeps them as
        /// DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config;

        protected BaseUnityPlugin()
        {
            Metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // Without BepInPlugin this falls back to the type's name, whereas BepInEx throws.
            Logger = new ManualLogSource(Metadata != null ? Metadata.Name : GetType().Name);
        }

        internal BepInPlugin Metadata { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config
        {
            get
            {
                if (config == null)
                {
                    string guid = Metadata != null ? Metadata.GUID : GetType().FullName;
                    config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false);
                }
                return config;
            }
        }
    }
}
