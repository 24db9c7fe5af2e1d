using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Cymerio
{
    // one image that covers the screen and fades out once the new level is ready
    internal static class Cover
    {
        private const float Hold = 0.12f; // how long it stays up after nothing else is loading

        private static Canvas canvas;
        private static CanvasGroup group;
        private static float until;
        private static float faded;
        private static bool leftMenu;
        private static float fadeAt = -1f;
        private static string builtFor;

        private const float Fade = 0.55f;

        public static bool Up => canvas != null && canvas.gameObject.activeSelf;

        // how long before the cover is really gone, so code that moves things
        // does it once the screen has fully changed
        public static float Left => Up ? (fadeAt >= 0f ? Mathf.Max(0f, Fade - faded) : 0.67f) : 0f;

        /// <summary>
        /// Shows the cover at full opacity until Hide is called or maxSeconds pass. Any fade
        /// already running is cancelled.
        /// </summary>
        public static void Show(float maxSeconds)
        {
            // rebuild when the colours changed since it was built
            if (canvas != null && builtFor != UI.Txt.ToString() + UI.Bg.ToString())
            {
                Object.Destroy(canvas.gameObject);
                canvas = null;
            }

            Build();
            group.alpha = 1f;
            canvas.gameObject.SetActive(true);
            until = Time.unscaledTime + maxSeconds;
            fadeAt = -1f;
            leftMenu = false;
        }

        public static void Hide()
        {
            // Calling Hide again during a fade, or while the cover is down, does nothing.
            if (Up && fadeAt < 0f)
            {
                fadeAt = Time.unscaledTime;
                // faded starts at -Hold, so k stays at 0 and the cover stays opaque for 0.12 s
                // before the fade begins.
                faded = -Hold;
            }
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                float t = Time.unscaledTime;

                if (fadeAt >= 0f)
                {
                    // Each step is capped at 1/30 s, so a long loading frame cannot skip the fade.
                    // The whole run therefore takes at least 21 frames (0.67 / 0.033).
                    faded += Mathf.Min(Time.unscaledDeltaTime, 1f / 30f);
                    float k = Mathf.Clamp01(faded / Fade);
                    if (k < 1f)
                        group.alpha = 1f - (k * k * (3f - 2f * k));
                    else
                    {
                        fadeAt = -1f;
                        // Runner sits on the cover canvas, so this hides the cover, stops these
                        // updates and makes Up false.
                        gameObject.SetActive(false);
                    }
                    return;
                }

                // hide at the deadline, or once a trip away from the main menu ends back in it
                if (!Game.InMainMenu)
                    leftMenu = true;

                // leftMenu is cleared by Show, so only a trip that started after Show counts.
                if (t > until || (leftMenu && Game.InMainMenu))
                    Hide();
            }
        }

        private static void Build()
        {
            if (canvas != null)
                return;

            // This records the colours the cover is drawn in, so Show can tell when it needs a
            // rebuild.
            builtFor = UI.Txt.ToString() + UI.Bg.ToString();

            UI.Prepare();
            // Sort order 31990 puts the cover above canvases with a lower sort order.
            canvas = UI.MakeCanvas("ST_Cover", 31990, null);

            // nothing may click through to the level while it is being built
            Object.Destroy(canvas.GetComponent<GraphicRaycaster>());

            // the fade runs through a canvas group that catches no input
            group = canvas.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            canvas.gameObject.AddComponent<Runner>();

            var root = (RectTransform)canvas.transform;

            // a darker backdrop in the menu's colours
            Color back = UI.Deep(UI.Bg);
            Color text = UI.LightOf(UI.Txt);

            var bg = UI.Panel(root, back);
            bg.raycastTarget = false;
            UI.Fill(bg.rectTransform, 0f);

            var title = UI.Label(root, "CYMERIO", 72f, text, TextAlignmentOptions.Center);
            var tr = title.rectTransform;
            tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
            tr.sizeDelta = new Vector2(900f, 100f);
            tr.anchoredPosition = new Vector2(0f, 20f);

            // the subtitle uses the secondary typeface
            var sub = UI.Label(root, "loading", 20f, Color.Lerp(back, text, 0.5f), TextAlignmentOptions.Center);
            UI.Secondary(sub);
            var sr = sub.rectTransform;
            sr.anchorMin = sr.anchorMax = new Vector2(0.5f, 0.5f);
            sr.sizeDelta = new Vector2(600f, 30f);
            sr.anchoredPosition = new Vector2(0f, -44f);

            // The cover is built hidden; only Show activates it.
            canvas.gameObject.SetActive(false);
        }
    }
}
