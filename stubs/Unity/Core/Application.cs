// Stand-in for UnityEngine (Unity engine): Application, Screen.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static event Action onBeforeRender;
        public static bool isFocused { get; internal set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string persistentDataPath
        {
            get
            {
                string p = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(PlayerPrefs.ConfigDir())) ?? ".", "persistent");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        // nothing opens a browser here: the address is printed
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);

        internal static void BeforeRender() => onBeforeRender?.Invoke();
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
