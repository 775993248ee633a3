// Stand-in for the post-processing stack's RuntimeUtilities (UnityEngine.Rendering.PostProcessing): the cached scan of every loaded assembly's types, and the base of the effect settings it looks for.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering.PostProcessing
{
    public abstract class PostProcessEffectSettings : ScriptableObject
    {
    }

    public static class RuntimeUtilities
    {
        private static IEnumerable<Type> m_AssemblyTypes;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<Type> GetAllAssemblyTypes()
        {
            if (m_AssemblyTypes == null)
            {
                var types = new List<Type>();
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        types.AddRange(assembly.GetTypes());
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        foreach (var t in e.Types)
                            if (t != null) types.Add(t);
                    }
                }
                m_AssemblyTypes = types.ToArray();
            }
            return m_AssemblyTypes;
        }
    }
}
