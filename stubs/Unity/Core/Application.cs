// Stand-in for UnityEngine (Unity engine): Application, Screen.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static event Events.UnityAction onBeforeRender;
        public static bool isFocused { get; internal set; } = true;
        public static int targetFrameRate { get; set; } = -1;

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
