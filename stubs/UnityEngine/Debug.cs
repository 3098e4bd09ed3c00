// Stand-in for the Unity engine: Debug (log lines to standard output), Resources.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => global::System.Console.WriteLine("[Debug] " + message);
        /// <summary>
        /// Like the other context overloads, this one drops the context object and prints only the
        /// message to standard output; in Unity the context links the console entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => global::System.Console.WriteLine("[Warning] " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => global::System.Console.WriteLine("[Error] " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => global::System.Console.WriteLine("[Exception] " + exception);
    }

    public static class Resources
    {
        // Every loaded object, inactive ones and prefabs included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOfType<T>();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.AllOfType(type);
        // The engine's built-in assets: one object per path, named after the file.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var name = System.IO.Path.GetFileNameWithoutExtension(path);
            var found = Object.AllOfType<T>().FirstOrDefault(o => o.name == name && o.m_builtin);
            if (found) return found;
            var created = (T)Activator.CreateInstance(typeof(T), true);
            created.name = name; created.m_builtin = true; created.hideFlags = HideFlags.DontSave;
            return created;
        }
    }
}
