using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.Rendering.PostProcessing;

namespace ChamberMod
{
    internal static class ChamberStartupFix
    {
        // RuntimeUtilities.GetAllAssemblyTypes caches every type of every loaded assembly
        // in m_AssemblyTypes the first time it is called. The MMHOOK assemblies are huge
        // and hold nothing it looks for, so the cache is filled without them.
        private static readonly FieldInfo AssemblyTypes =
            AccessTools.Field(typeof(RuntimeUtilities), "m_AssemblyTypes");

        internal static void Apply(ManualLogSource log)
        {
            // Without the field the prefix has nothing to fill, so nothing is patched and the
            // original scan runs.
            if (AssemblyTypes == null)
            {
                log.LogWarning("[Chamber] startup fix: RuntimeUtilities.m_AssemblyTypes not found, post-processing scan left as is");
                return;
            }
            var harmony = new Harmony("modauthor.chamber.startupfix");
            var target = AccessTools.Method(typeof(RuntimeUtilities), nameof(RuntimeUtilities.GetAllAssemblyTypes));
            // A void prefix, so the original always runs afterwards and finds the cache already
            // set.
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(ChamberStartupFix), nameof(SkipHookAssemblies)));
        }

        // runs before GetAllAssemblyTypes: fills the cache once, so the original only
        // reads it.
        private static void SkipHookAssemblies()
        {
            // Already filled, by this prefix or an earlier call: leave it to the original.
            if (AssemblyTypes.GetValue(null) != null)
            {
                return;
            }
            var typed = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.GetName().Name.StartsWith("MMHOOK", StringComparison.Ordinal))
                .SelectMany(a =>
                {
                    // An assembly whose types can't all be loaded adds none of them, rather than
                    // stopping the scan.
                    try { return a.GetTypes(); }
                    catch { return Type.EmptyTypes; }
                })
                .ToArray();
            // Static field, so the target object is null.
            AssemblyTypes.SetValue(null, typed);
        }
    }
}
