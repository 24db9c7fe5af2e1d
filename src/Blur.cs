/*
 * Blurs whatever lies behind UI panels by two routes that share one blur routine. Panels on
 * overlay canvases have a Follower that calls Want each frame; Want puts a Grabber on the scene
 * camera, and the Grabber blurs that camera's image into Result. Panels on a canvas drawn by a
 * camera use ScreenResult instead: DrawMenu starts ScreenGlass, which copies the finished screen
 * at the end of each frame, blurs it, renders the menu-layer camera into a texture and draws that
 * over the screen. Both routes go through Process, which shrinks the picture to a quarter and then
 * runs a five-tap gaussian across and down. Behind builds the masked picture nodes, and the
 * Follower keeps them placed and chooses which texture they show.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Cymerio;

internal static class Blur
{
    // the blurred scene, and the blurred screen for panels on a canvas drawn by a camera
    public static RenderTexture Result, ScreenResult;

    // a panel asks for the blur every frame it shows it
    private static int wantedFrame = -10;
    public static void Want()
    {
        // Many panels can call this in the same frame, and only the first call does the camera
        // work.
        if (wantedFrame == Time.frameCount) return;
        wantedFrame = Time.frameCount;
        EnsureGrabber();
    }
    /// <summary>
    /// The scene blur only counts outside the main menu, where the grabber is switched off.
    /// </summary>
    public static bool Usable => Result != null && !Game.InMainMenu;

    /// <summary>
    /// A want keeps the blur running for two more frames, so a want in frame 100 holds through
    /// frame 102.
    /// </summary>
    public static bool Wanted => Time.frameCount - wantedFrame <= 2;

    static Grabber grabber;

    // one layer that only our menu camera looks at
    public const int MenuLayer = 31;

    private static void EnsureGrabber()
    {
        // the local player's camera first, otherwise the topmost camera that draws to the screen
        Camera cam = null;
        var p = Game.LocalPlayer;
        if (p != null) cam = p.playerCamera;
        if (cam == null || !cam.isActiveAndEnabled)
            cam = TopCamera();

        if (Game.InMainMenu)
        {
            // The main menu check comes after the camera lookup but before any use of it, so the
            // grabber stays off there even if a camera was found.
            if (grabber != null) grabber.enabled = false;
            return;
        }
        if (cam == null) return;
        if (grabber != null && grabber.gameObject == cam.gameObject)
        {
            if (!grabber.enabled) grabber.enabled = true;
            return;
        }
        // The camera has changed, so the old component is removed and the blur follows the new
        // camera, reusing a Grabber it may already carry.
        if (grabber != null) UnityEngine.Object.Destroy(grabber);
        grabber = cam.GetComponent<Grabber>();
        if (grabber == null) grabber = cam.gameObject.AddComponent<Grabber>();
        grabber.enabled = true;
    }

    static Camera[] cams = new Camera[16];
    private static Camera TopCamera()
    {
        // the deepest enabled camera that draws to the screen, or the main camera
        if (cams.Length < Camera.allCamerasCount) cams = new Camera[Camera.allCamerasCount + 8];
        int n = Camera.GetAllCameras(cams);
        Camera top = null;
        for (int i = 0; i < n; i++)
        {
            var c = cams[i];
            // Cameras that render into a texture are skipped, because only screen cameras show
            // what lies behind a panel.
            if (c == null || !c.isActiveAndEnabled || c.targetTexture != null) continue;
            if (top == null || c.depth > top.depth) top = c;
        }
        // Clearing the used slots keeps the static buffer from holding on to cameras after this
        // call.
        Array.Clear(cams, 0, n);
        return top != null ? top : Camera.main;
    }

    public static void Behind(Image panel, float strength = 1f, float lift = 0f)
    {
        if (panel == null) return;
        var parent = panel.transform.parent;
        var glass = UI.Node("blur", parent);
        // Taking the panel's sibling index moves the panel one place later, so the glass is drawn
        // just under it.
        glass.SetSiblingIndex(panel.transform.GetSiblingIndex());
        var mask = glass.gameObject.AddComponent<Image>();
        mask.sprite = panel.sprite;
        // The mask uses the panel's own sprite, sliced, so the blur takes the panel's shape and
        // rounded corners; showMaskGraphic off hides the mask image itself.
        mask.type = Image.Type.Sliced;
        mask.color = Color.white;
        mask.raycastTarget = false;
        glass.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        var pic = UI.Node("picture", glass).gameObject.AddComponent<RawImage>();
        pic.raycastTarget = false;
        pic.color = new Color(1, 1, 1, Mathf.Clamp01(strength));
        UI.Fill(pic.rectTransform);
        var f = glass.gameObject.AddComponent<Follower>();
        f.Panel = panel;
        f.Pic = pic;
        // The lift is added after the picture, so its white tint lies over the blur and brightens
        // it by the lift's alpha.
        if (lift > 0f)
        {
            var tint = UI.Node("lift", glass).gameObject.AddComponent<Image>();
            tint.color = new Color(1, 1, 1, lift);
            tint.raycastTarget = false;
            UI.Fill(tint.rectTransform);
            f.Lift = tint;
        }
    }

    private sealed class Follower : MonoBehaviour
    {
        public Image Panel;
        public RawImage Pic;
        public Image Lift;
        private readonly Vector3[] corners = new Vector3[4];
        private Camera cam;
        private bool checkedCam;

        private void LateUpdate()
        {
            if (Panel == null) { Destroy(gameObject); return; }
            var active = Panel.isActiveAndEnabled;
            // The root canvas is checked only once. An overlay root leaves cam null and uses the
            // scene blur, while a canvas drawn by a camera keeps that camera and uses the screen
            // blur.
            if (cam == null && !checkedCam)
            {
                checkedCam = true;
                var root = Panel.canvas != null ? Panel.canvas.rootCanvas : null;
                if (root != null && root.renderMode != RenderMode.ScreenSpaceOverlay)
                    cam = root.worldCamera;
            }
            var tex = cam != null ? Blur.ScreenResult : Blur.Result;
            // Only overlay panels ask for the scene blur; the screen blur is driven by DrawMenu
            // instead.
            if (active && cam == null) Blur.Want();
            bool show = active && tex != null && (cam != null || Blur.Usable);
            if (Pic.enabled != show) Pic.enabled = show;
            // The lift follows the panel's own visibility, so it still shows while the blur
            // texture is missing.
            if (Lift != null && Lift.enabled != active) Lift.enabled = active;
            if (!show) return;

            var t = (RectTransform)transform;
            var src = Panel.rectTransform;
            // The glass is a sibling under the same parent, so copying these fields puts it
            // exactly where the panel is.
            if (t.anchorMin != src.anchorMin) t.anchorMin = src.anchorMin;
            if (t.anchorMax != src.anchorMax) t.anchorMax = src.anchorMax;
            if (t.pivot != src.pivot) t.pivot = src.pivot;
            if (t.anchoredPosition != src.anchoredPosition) t.anchoredPosition = src.anchoredPosition;
            if (t.sizeDelta != src.sizeDelta) t.sizeDelta = src.sizeDelta;
            if (t.localScale != src.localScale) t.localScale = src.localScale;

            if (Pic.texture != tex) Pic.texture = tex;
            t.GetWorldCorners(corners);
            var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            var tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            float w = Mathf.Max(1f, Screen.width);
            float h = Mathf.Max(1f, Screen.height);
            // The uv rect is the panel's share of the screen, so the texture lines up with what
            // lies behind it. On 1920x1080 with corners at (480,270) and (1440,810) it is (0.25,
            // 0.25, 0.5, 0.5).
            var uv = new Rect(bl.x / w, bl.y / h, (tr.x - bl.x) / w, (tr.y - bl.y) / h);
            if (Pic.uvRect != uv) Pic.uvRect = uv;
        }
    }

    // five bilinear taps of a gaussian: offsets in texels, and weights turned into the alpha each
    // tap is blended over the ones drawn before it
    private static readonly float[] TapAt = { 0f, 1.3846f, -1.3846f, 3.2308f, -3.2308f };
    private static readonly float[] TapAlpha = MakeAlphas(new[] { 0.227f, 0.3162f, 0.3162f, 0.0703f, 0.0703f });
    /// <summary>
    /// Each tap is blended over the sum of the taps before it, so its alpha is its weight over the
    /// running total. The centre gets 1, the next 0.3162/0.5432 ≈ 0.58, and the last 0.0703/1.0.
    /// The blended stack then equals the weighted sum, since the weights add up to 1.
    /// </summary>
    private static float[] MakeAlphas(float[] weights)
    {
        var a = new float[weights.Length];
        float left = 0f;
        for (int i = 0; i < weights.Length; i++)
        {
            left += weights[i];
            a[i] = weights[i] / left;
        }
        return a;
    }

    private static bool Ready()
    {
        if (mat != null) return true;
        var shader = Shader.Find("UI/Default");
        if (shader == null) return false;
        mat = new Material(shader);
        mat.hideFlags = HideFlags.HideAndDontSave;
        // The colour mask is set to RGB without alpha, so the passes blur colour and leave dst's
        // alpha as the plain copy made it.
        if (mat.HasProperty("_ColorMask")) mat.SetFloat("_ColorMask", (float)(ColorWriteMask.All & ~ColorWriteMask.Alpha));
        return true;
    }

    static Material mat;

    private static void Pass(RenderTexture src, RenderTexture dst, bool across)
    {
        // The plain copy is the centre tap at full alpha. If the material can't be made, the pass
        // stops here as a straight copy.
        Graphics.Blit(src, dst);
        if (!Ready()) return;
        var prev = RenderTexture.active;
        RenderTexture.active = dst;
        mat.mainTexture = src;
        GL.PushMatrix();
        GL.LoadOrtho();
        mat.SetPass(0);
        // Offsets are in texels of the source, so 1.3846 means that fraction of a texel, and
        // bilinear filtering mixes two texels in each tap.
        float tx = 1f / src.width;
        float ty = 1f / src.height;
        GL.Begin(GL.QUADS);
        // The loop starts at the second tap, because the centre tap is the copy made above.
        for (int i = 1; i < TapAt.Length; i++)
        {
            float shift = across ? TapAt[i] * tx : 0f;
            float drop = across ? 0f : TapAt[i] * ty;
            GL.Color(new Color(1, 1, 1, TapAlpha[i]));
            GL.TexCoord2(shift, drop); GL.Vertex3(0, 0, 0);
            GL.TexCoord2(shift, 1 + drop); GL.Vertex3(0, 1, 0);
            GL.TexCoord2(1 + shift, 1 + drop); GL.Vertex3(1, 1, 0);
            GL.TexCoord2(1 + shift, drop); GL.Vertex3(1, 0, 0);
        }
        GL.End();
        GL.PopMatrix();
        // The active render texture is put back so whatever rendering runs after this is not sent
        // into dst.
        RenderTexture.active = prev;
    }

    // scales the picture down to a quarter, then blurs it across and down, once per round
    private static void Process(Texture src, ref RenderTexture dst, bool flip, int rounds = 2)
    {
        // A 1920x1080 source gives a 480x270 result through a 960x540 temporary, and neither side
        // goes below 8 texels.
        int w = Mathf.Max(8, src.width / 4);
        int h = Mathf.Max(8, src.height / 4);
        if (dst == null || dst.width != w || dst.height != h)
        {
            if (dst != null) { dst.Release(); UnityEngine.Object.Destroy(dst); }
            dst = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
            dst.filterMode = FilterMode.Bilinear;   // the taps reach between texels on purpose
            dst.wrapMode = TextureWrapMode.Clamp;
            dst.name = "ST_Blur";
            UnityEngine.Object.DontDestroyOnLoad(dst);
        }
        var a = RenderTexture.GetTemporary(Mathf.Max(8, src.width / 2), Mathf.Max(8, src.height / 2), 0, RenderTextureFormat.ARGB32);
        var b = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
        var keep = src.filterMode;
        // The source filter is switched to bilinear only for the downscale, and it is restored
        // below before the passes.
        a.filterMode = b.filterMode = src.filterMode = FilterMode.Bilinear;
        b.wrapMode = TextureWrapMode.Clamp;
        // A scale of (1,-1) with offset (0,1) flips the picture upside down while it is copied.
        if (flip) Graphics.Blit(src, a, new Vector2(1, -1), new Vector2(0, 1));
        else Graphics.Blit(src, a);
        // for a stronger blur, go down two more halvings and back up before the passes
        if (rounds > 2)
        {
            // Going down to an eighth and a sixteenth and back up widens the blur before the
            // gaussian passes run.
            var t = RenderTexture.GetTemporary(Mathf.Max(8, w / 2), Mathf.Max(8, h / 2), 0, RenderTextureFormat.ARGB32);
            var u = RenderTexture.GetTemporary(Mathf.Max(8, w / 4), Mathf.Max(8, h / 4), 0, RenderTextureFormat.ARGB32);
            a.filterMode = t.filterMode = u.filterMode = FilterMode.Bilinear;
            Graphics.Blit(a, dst);
            Graphics.Blit(dst, t);
            Graphics.Blit(t, u);
            Graphics.Blit(u, t);
            Graphics.Blit(t, dst);
            RenderTexture.ReleaseTemporary(t);
            RenderTexture.ReleaseTemporary(u);
        }
        else Graphics.Blit(a, dst);
        src.filterMode = keep;
        // Each round is one pass across into b and one pass down back into dst, so dst holds the
        // result at the end.
        for (int i = 0; i < rounds; i++)
        {
            Pass(dst, b, true);
            Pass(b, dst, false);
        }
        RenderTexture.ReleaseTemporary(a);
        RenderTexture.ReleaseTemporary(b);
    }

    static Material over;
    private static Material Over()
    {
        if (over != null) return over;
        over = new Material(Shader.Find("UI/Default"));
        over.hideFlags = HideFlags.HideAndDontSave;
        return over;
    }

    // a UI material that writes the alpha only and leaves the colour as it is
    static Material alphaOnly;
    /// <summary>
    /// It is made once on first use and kept for every later call.
    /// </summary>
    public static Material AlphaOnly()
    {
        if (alphaOnly != null) return alphaOnly;
        alphaOnly = new Material(Shader.Find("UI/Default"));
        alphaOnly.hideFlags = HideFlags.HideAndDontSave;
        if (alphaOnly.HasProperty("_ColorMask")) alphaOnly.SetFloat("_ColorMask", (int)ColorWriteMask.Alpha);
        return alphaOnly;
    }

    // a disabled orthographic camera, far out of the scene, that sees only the menu layer and is
    // rendered by hand into a texture
    public static Camera MenuCamera()
    {
        // The camera stays disabled so Unity never renders it by itself; ScreenGlass renders it by
        // hand once per frame.
        if (screenGlass == null)
        {
            var go = new GameObject("ST_MenuCamera");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.transform.position = new Vector3(0f, -6000f, 0f);
            var c = go.AddComponent<Camera>();
            c.enabled = false;
            c.clearFlags = CameraClearFlags.SolidColor;
            c.backgroundColor = new Color(0, 0, 0, 0);
            c.cullingMask = 1 << MenuLayer;
            c.orthographic = true;
            c.nearClipPlane = 0.01f;
            c.farClipPlane = 20f;
            c.depth = 1000f;
            c.useOcclusionCulling = false;
            c.allowHDR = false;
            c.allowMSAA = false;
            screenGlass = go.AddComponent<ScreenGlass>();
            screenGlass.Cam = c;
        }
        return screenGlass.Cam;
    }

    public static void DrawMenu(Canvas c)
    {
        MenuCamera();
        screenGlass.Menu = c;
        // A null canvas disables ScreenGlass, and the loop then ends at its next check.
        screenGlass.enabled = c != null;
        if (c != null) screenGlass.Run();
    }

    private static ScreenGlass screenGlass;

    // at the end of each frame: copies the screen, blurs the copy into ScreenResult, then renders the
    // menu camera into a texture and draws that over the screen
    private sealed class ScreenGlass : MonoBehaviour
    {
        public Camera Cam;
        public Canvas Menu;
        private RenderTexture grab;
        private RenderTexture menu;
        private bool running;
        private readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();

        public void Run()
        {
            // The running flag keeps repeated DrawMenu calls from starting a second loop.
            if (!running) StartCoroutine(Loop());
        }

        private IEnumerator Loop()
        {
            running = true;
            // The first wait lets the caller's frame finish before the loop's first end-of-frame
            // copy.
            yield return null;
            while (enabled && Menu != null)
            {
                yield return endOfFrame;
                // A hidden menu skips the work but keeps the loop alive until Menu is null or the
                // component is disabled.
                if (Menu == null || !Menu.isActiveAndEnabled) continue;
                try
                {
                    int w = Screen.width, h = Screen.height;
                    if (grab == null || grab.width != w || grab.height != h)
                    {
                        if (grab != null) { grab.Release(); UnityEngine.Object.Destroy(grab); }
                        grab = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
                        grab.name = "ST_ScreenCopy";
                        UnityEngine.Object.DontDestroyOnLoad(grab);
                    }
                    // The copy is taken after everything else has been drawn, so the blur holds
                    // the whole frame behind the menu.
                    ScreenCapture.CaptureScreenshotIntoRenderTexture(grab);
                    // On platforms where UV starts at the top the copy comes out upside down, so
                    // Process flips it; five rounds give the stronger blur.
                    Process(grab, ref ScreenResult, SystemInfo.graphicsUVStartsAtTop, 5);

                    if (menu == null || menu.width != w || menu.height != h)
                    {
                        // The camera lets go of the old texture before it is released.
                        if (menu != null) { Cam.targetTexture = null; menu.Release(); UnityEngine.Object.Destroy(menu); }
                        menu = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
                        menu.name = "ST_MenuPicture";
                        UnityEngine.Object.DontDestroyOnLoad(menu);
                    }
                    if (Cam.targetTexture != menu) Cam.targetTexture = menu;
                    Cam.Render();
                    // A null target draws the menu picture straight onto the screen, over the
                    // frame that was just copied.
                    Graphics.Blit(menu, null, Over());
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Menu blur: " + e.Message);
                }
            }
            running = false;
        }
    }

    // sits on the scene camera and blurs its picture into Result while a panel wants it
    private sealed class Grabber : MonoBehaviour
    {
        private void Update()
        {
            // Thirty frames without a want switch the grabber off until the next Want turns it
            // back on.
            if (Time.frameCount - Blur.wantedFrame > 30) enabled = false;
        }

        private void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            // a render that ends here without a copy leaves the frame black
            Graphics.Blit(src, dst);
            // The blur is skipped unless a panel asked for it within the last two frames.
            if (!Blur.Wanted || src == null || Game.InMainMenu) return;
            Blur.Process(src, ref Blur.Result, false);
        }
    }
}
