using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Cymerio
{
    internal static class Patcher
    {
        // The method has to exist. A wrong name never throws, so it fails where
        // the feature goes quiet and somebody only notices the absence.
        public static void Pre(Type target, string method, Type host, string prefix, string postfix = null)
        {
            MethodInfo m = AccessTools.Method(target, method);
            if (m == null)
            {
                Plugin.Log.LogWarning("Missing " + target.Name + "." + method + ", skipped that patch.");
                return;
            }
            Patch(m, host, prefix, postfix);
        }

        public static void Post(Type target, string method, Type host, string postfix)
        { Pre(target, method, host, null, postfix); }

        // A priority of 0 or more is set on the prefix; below that Harmony's default stays.
        public static void Patch(MethodBase m, Type host, string prefix, string postfix = null, int priority = -1)
        {
            // Any failure is only logged, so one broken patch never stops the others from being
            // applied.
            try
            {
                HarmonyMethod f = null, l = null;
                if (prefix != null)
                {
                    f = new HarmonyMethod(AccessTools.Method(host, prefix));
                    if (priority >= 0) f.priority = priority;
                }
                if (postfix != null) l = new HarmonyMethod(AccessTools.Method(host, postfix));
                Plugin.Harmony.Patch(m, prefix: f, postfix: l);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Patch failed on " + (m.DeclaringType != null ? m.DeclaringType.Name : "") + "." + m.Name + ": " + e.Message);
            }
        }

        // Game methods, once per assembly. A feature goes looking for the class
        // holding its event by name; this answers without running anything.
        private static List<MethodInfo> gameMethods;
        /// <summary>
        /// Filters the cached list, so repeated searches reflect over the assembly only once.
        /// </summary>
        public static IEnumerable<MethodInfo> Find(Func<Type, MethodInfo, bool> match)
        {
            foreach (MethodInfo m in GameMethods) if (match(m.DeclaringType, m)) yield return m;
        }
        private static List<MethodInfo> GameMethods
        {
            get
            {
                if (gameMethods != null) return gameMethods;
                gameMethods = new List<MethodInfo>();
                Type[] types;
                // If a type fails to load, GetTypes throws, but the exception still carries the
                // types that loaded, with nulls where loading failed.
                try { types = typeof(Weapon).Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                // Null entries and types whose methods can't be read are skipped through the empty
                // catch.
                foreach (Type t in types)
                    try { gameMethods.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)); } catch { }
                return gameMethods;
            }
        }
        // Drops the list so it stops holding every method the game has.
        public static void Done() { gameMethods = null; }

        // The (Weapon weapon, ...) shape every weapon hook shares.
        public static bool Takes(MethodInfo m, params Type[] types)
        {
            // Only the leading parameters are checked, so extra trailing ones still match. Types
            // must be equal exactly; a subclass doesn't count.
            ParameterInfo[] p = m.GetParameters();
            if (p.Length < types.Length) return false;
            for (int i = 0; i < types.Length; i++) if (p[i].ParameterType != types[i]) return false;
            return true;
        }
    }
}
