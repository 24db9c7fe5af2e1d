// Stand-in for UnityEngine (Unity engine): PlayerPrefs (kept in playerprefs.txt beside the BepInEx config), Resources, ResourceRequest.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only string values are kept, while Unity's PlayerPrefs also has int and float getters and
    /// setters.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;

        internal static string ConfigDir() =>
            Environment.GetEnvironmentVariable("BEPINEX_CONFIG") is string d && d.Length > 0 ? d : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        static string FilePath => Path.Combine(ConfigDir(), "playerprefs.txt");

        static Dictionary<string, string> Values()
        {
            if (values != null) return values;
            values = new Dictionary<string, string>();
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) values[Unescape(line.Substring(0, eq))] = Unescape(line.Substring(eq + 1));
                }
            return values;
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("=", "\\e");
        static string Unescape(string s)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 'e' ? '=' : c);
            }
            return sb.ToString();
        }

        public static void Save()
        {
            Directory.CreateDirectory(ConfigDir());
            File.WriteAllLines(FilePath, Values().Select(kv => Escape(kv.Key) + "=" + Escape(kv.Value)));
        }
        /// <summary>
        /// Each change rewrites the whole file at once, while Unity keeps changes in memory until
        /// Save is called or the application quits.
        /// </summary>
        static void Set(string key, string v) { Values()[key] = v; Save(); }

        public static bool HasKey(string key) => Values().ContainsKey(key);
        public static void DeleteKey(string key) { if (Values().Remove(key)) Save(); }
        public static string GetString(string key, string defaultValue = "") => Values().TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) => Set(key, value ?? "");
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        // assets the game stand-in puts in its Resources folders, by path
        internal static readonly Dictionary<string, Object> Entries = new Dictionary<string, Object>();

        static Object Load(string path) => Entries.TryGetValue(path, out Object o) && o ? o : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        static ResourceRequest LoadAsync(string path, Type type)
        {
            var r = new ResourceRequest { asset = Load(path) is Object o && type.IsInstanceOfType(o) ? o : null };
            // The request is already complete when it is returned, while Unity's request usually
            // finishes in a later frame.
            r.Complete();
            return r;
        }

        // every object, scene or asset, active or not
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        static Object[] FindObjectsOfTypeAll(Type type)
        {
            var list = new List<Object>();
            foreach (GameObject go in Engine.LiveObjects())
            {
                if (type.IsInstanceOfType(go)) list.Add(go);
                foreach (Component c in go.components) if (type.IsInstanceOfType(c) && !c.destroyed) list.Add(c);
            }
            foreach (Object o in Object.Assets()) if (type.IsInstanceOfType(o)) list.Add(o);
            return list.ToArray();
        }
    }
}
