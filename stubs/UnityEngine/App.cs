// Stand-in for Unity's PlayerPrefs (kept in memory), Application (an Android player; OpenURL only records) and
// Debug (prints to the console).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        IPhonePlayer = 8,
        Android = 11
    }

    public enum SystemLanguage
    {
        English = 10,
        Unknown = 42
    }

    public static class PlayerPrefs
    {
        private static readonly ConcurrentDictionary<string, object> s_prefs = new ConcurrentDictionary<string, object>();

        public static string GetString(string key, string defaultValue = "")
        {
            return s_prefs.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            s_prefs[key] = value;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            return s_prefs.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            s_prefs[key] = value;
        }

        public static bool HasKey(string key)
        {
            return s_prefs.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            s_prefs.TryRemove(key, out _);
        }

        public static void DeleteAll()
        {
            s_prefs.Clear();
        }

        /// <summary>
        /// This stub writes nothing; Unity saves the prefs to disk.
        /// </summary>
        public static void Save()
        {
        }
    }

    public static class Application
    {
        public static readonly List<string> OpenedURLs = new List<string>();

        public static RuntimePlatform platform
        {
            get { return RuntimePlatform.Android; }
        }

        public static bool isEditor
        {
            get { return false; }
        }

        public static SystemLanguage systemLanguage
        {
            get { return SystemLanguage.English; }
        }

        public static void OpenURL(string url)
        {
            OpenedURLs.Add(url);
            Console.WriteLine("[OpenURL] " + url);
        }
    }

    public static class Debug
    {
        /// <summary>
        /// The context argument is ignored here; in the Unity editor, it highlights the object in
        /// the hierarchy.
        /// </summary>
        public static void Log(object message, Object context = null)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message, Object context = null)
        {
            Console.WriteLine("[Warning] " + message);
        }

        public static void LogError(object message, Object context = null)
        {
            Console.WriteLine("[Error] " + message);
        }

        public static void LogException(Exception exception, Object context = null)
        {
            Console.WriteLine("[Exception] " + exception);
        }
    }
}
