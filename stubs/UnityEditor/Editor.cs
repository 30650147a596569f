// Stand-in for the engine's editor (UnityEditor): the update callback and clock that the editor
// raises, and [InitializeOnLoad], whose classes the editor starts when it loads scripts.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute { }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        /// <summary>Raised by the host's part (the editor) on every editor tick.</summary>
        public static CallbackFunction update;

        /// <summary>Seconds since the editor started; the host's part advances it.</summary>
        public static double timeSinceStartup { get; set; }

        /// <summary>What the editor does when it loads scripts: runs the static constructor of each [InitializeOnLoad] class.</summary>
        public static void LoadScripts(Assembly assembly)
        {
            foreach (Type t in assembly.GetTypes())
                if (t.IsDefined(typeof(InitializeOnLoadAttribute), false)) RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }
    }
}
