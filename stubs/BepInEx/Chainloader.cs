// Stand-in for the loader's chainloader (BepInEx.Bootstrap): sets the folders, takes in the engine's log and prints the whole log on the console, loads plugin DLLs and starts each plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static bool started;

        public static void Start(string gameRoot, string pluginFolder)
        {
            if (started)
                return;
            started = true;
            Paths.Set(gameRoot, pluginFolder);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.CachePath);
            lock (Logging.Logger.Listeners)
                Logging.Logger.Listeners.Add(new ConsoleListener());
            var unity = new ManualLogSource("Unity Log");
            Application.logMessageReceived += (text, stack, type) => unity.Log(
                type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, text);
            var log = new ManualLogSource("BepInEx");
            log.LogMessage("Chainloader started in " + Paths.GameRootPath);

            var pluginTypes = new List<Type>();
            // Only the top folder is searched, whereas BepInEx also searches its subfolders.
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly = Load(file, log);
                if (assembly == null || !assembly.GetReferencedAssemblies().Any(r => r.Name == "BepInEx"))
                    continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                pluginTypes.AddRange(types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                    && t.GetCustomAttribute<BepInPlugin>() != null));
            }
            log.LogInfo(pluginTypes.Count + " plugin(s) to load");

            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Plugins start in file-name order and BepInDependency is not checked. BepInEx sorts
            // plugins by their dependencies and skips one whose hard dependency is missing.
            foreach (Type type in pluginTypes)
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                try
                {
                    manager.AddComponent(type);
                }
                catch (Exception e)
                {
                    log.LogError("Error loading [" + meta.Name + "]: " + e);
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        private static Assembly Load(string file, ManualLogSource log)
        {
            AssemblyName name;
            try
            {
                name = AssemblyName.GetAssemblyName(file);
            }
            catch (Exception)
            {
                return null;
            }
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null)
                return loaded;
            try
            {
                return Assembly.LoadFrom(file);
            }
            catch (Exception e)
            {
                log.LogWarning("Could not load " + Path.GetFileName(file) + ": " + e.Message);
                return null;
            }
        }

        private sealed class ConsoleListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                Console.WriteLine(eventArgs.ToString());
            }
        }
    }
}
