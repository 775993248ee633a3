// Stand-in for the engine's UnityEngine.SceneManagement, UnityEngine.Events and UnityEngine.Scripting:
// namespaces the plugin imports, each with one type.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "Main";
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
    }
}
