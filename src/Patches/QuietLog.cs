/*
 * Sits in front of Unity's log handler, drops three known warnings and passes everything else on
 * unchanged. Install wraps the current handler once. LogFormat filters only warnings, by prefix,
 * and exceptions always go straight through.
 */
using System;
using UnityEngine;

namespace Cymerio
{
    internal sealed class QuietLog : ILogHandler
    {
        private readonly ILogHandler next;
        private QuietLog(ILogHandler next) { this.next = next; }

        public static void Install()
        {
            try
            {
                ILogHandler cur = Debug.unityLogger.logHandler;
                // Skips when there is no handler or it is already wrapped, so a second Install
                // doesn't stack two filters.
                if (cur == null || cur is QuietLog) return;
                Debug.unityLogger.logHandler = new QuietLog(cur);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Quiet log: " + e.Message);
            }
        }

        public void LogFormat(LogType logType, UnityEngine.Object context, string format, params object[] args)
        {
            if (logType == LogType.Warning && IsDropped(format, args)) return;
            next.LogFormat(logType, context, format, args);
        }

        public void LogException(Exception exception, UnityEngine.Object context)
        {
            next.LogException(exception, context);
        }

        private static readonly string[] Dropped =
        {
            "NetworkAudioClips instance has not been assigned for this NetworkAudioSource",
            "Cannot complete action because you are not the owner of this object",
            "Cannot complete action because client is not active",
        };

        private static bool IsDropped(string format, object[] args)
        {
            // A message that arrives as "{0}" plus arguments is matched on its first argument,
            // otherwise on the format itself. A non-string argument gives null and the warning is
            // kept.
            string text = format == "{0}" && args != null && args.Length > 0 ? args[0] as string : format;
            if (text == null) return false;
            foreach (string d in Dropped)
                if (text.StartsWith(d, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
