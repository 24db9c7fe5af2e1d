// Stand-in for the player's eyes and mouse on Unity's UI: lists the visible texts, clicks or drags an element by its text, types into the focused field.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public static class UiDriver
    {
        static readonly List<GameObject> hovered = new List<GameObject>();

        // Unity gives these components a RectTransform; the engine stand-in swaps it in for the plain Transform
        internal static void EnsureRect(GameObject go)
        {
            if (go != null && !(go.transform is RectTransform)) go.AddComponent<RectTransform>();
        }

        // every active, visible graphic: root canvases by sorting order, each walked depth first (the drawing order);
        // a ray passes a canvas group that doesn't block rays, the eye one that is faded out
        static IEnumerable<T> Visible<T>(bool rays) where T : Graphic
        {
            var roots = Object.FindObjectsOfType<Canvas>().Where(c => c.isRootCanvas).OrderBy(c => c.sortingOrder).ToList();
            foreach (Canvas c in roots)
                foreach (T g in Walk<T>(c.transform, rays))
                    yield return g;
        }

        static IEnumerable<T> Walk<T>(Transform at, bool rays) where T : Graphic
        {
            GameObject go = at.gameObject;
            if (!go.activeInHierarchy || Engine.Doomed(go)) yield break;   // a destroyed object is gone before the frame is drawn
            Canvas canvas = go.GetComponent<Canvas>();
            if (canvas != null && !canvas.enabled) yield break;
            CanvasGroup group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && (rays ? !group.blocksRaycasts : group.alpha <= 0f)) yield break;
            foreach (T g in go.GetComponents<T>())
                if (g.enabled && !Engine.Doomed(g)) yield return g;
            for (int i = 0; i < at.childCount; i++)
                foreach (T g in Walk<T>(at.GetChild(i), rays))
                    yield return g;
        }

        static IEnumerable<TMP_Text> Texts() => Visible<TMP_Text>(false).Where(t => t.color.a > 0f && t.Shown.Trim().Length > 0);

        public static List<string> Screen() => Texts().Select(t => t.Shown).ToList();

        // runs of spaces and line breaks count as one space
        static string Plain(string s) => Regex.Replace(s, "\\s+", " ").Trim();

        // where the text's glyphs are drawn, their middle on the screen
        static Vector2 Centre(TMP_Text t) => t.rectTransform != null ? t.rectTransform.ToScreen(t.Block().center) : Vector2.zero;

        static bool Takes(GameObject go) => ExecuteEvents.GetEventHandler<IPointerClickHandler>(go) != null || ExecuteEvents.GetEventHandler<IPointerDownHandler>(go) != null;
        static bool Drags(GameObject go) => ExecuteEvents.GetEventHandler<IDragHandler>(go) != null;

        // what a press on the text reaches: its own parents' handler, else the top-most raycast target under its drawn middle;
        // a drag: the top-most draggable under its middle, else the first draggable drawn after it (a row's slider after its name)
        static Graphic Target(TMP_Text t, bool drag)
        {
            if (drag ? Drags(t.gameObject) : Takes(t.gameObject)) return t;
            Vector2 at = Centre(t);
            Graphic top = Visible<Graphic>(true).LastOrDefault(g => g.raycastTarget && Holds(g.rectTransform, at) && (!drag || Drags(g.gameObject)));
            if (top != null && (drag || Takes(top.gameObject))) return top;
            return drag ? Visible<Graphic>(true).SkipWhile(g => g != t).FirstOrDefault(g => g.raycastTarget && Drags(g.gameObject)) : null;
        }

        static bool Holds(RectTransform rt, Vector2 screen)
        {
            if (rt == null) return false;
            Rect r = rt.rect;
            Vector2 p = rt.FromScreen(screen);
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }

        // the Nth match (from 1) in drawing order, or with n 0 the top-most drawn (last in order) match that something
        // takes the press for, as Unity's raycaster picks the top graphic
        static Graphic Find(string text, int n, bool drag)
        {
            string want = Plain(text ?? "");
            var found = Texts().Where(t => string.Equals(Plain(t.Shown), want, StringComparison.OrdinalIgnoreCase)).ToList();
            if (n > 0) return n <= found.Count ? Target(found[n - 1], drag) ?? found[n - 1] : null;
            for (int i = found.Count - 1; i >= 0; i--)
                if (Target(found[i], drag) is Graphic hit) return hit;
            return found.LastOrDefault();
        }

        static Vector2 Middle(Graphic g) => g is TMP_Text t ? Centre(t) : g.rectTransform.ToScreen(g.rectTransform.rect.center);

        // the button is held a tenth of a second, as a player's click: down in one frame, up and click frames later
        public static bool Click(string text, int n = 0)
        {
            Graphic hit = Find(text, n, false);
            if (hit == null) return false;
            GameObject press = Down(hit.gameObject, Middle(hit), out PointerEventData e);
            EngineLoop.Wait(0.1f);
            if (press != null && press == ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit.gameObject))
                ExecuteEvents.Execute(press, e, ExecuteEvents.pointerClickHandler);
            return true;
        }

        // down, begin drag, the move spread over 4 frames, end drag (nothing here takes the pointer up); false when nothing found takes a drag
        public static bool Drag(string text, int n, float dx, float dy)
        {
            Graphic hit = Find(text, n, true);
            GameObject drag = hit != null ? ExecuteEvents.GetEventHandler<IDragHandler>(hit.gameObject) : null;
            if (drag == null) return false;
            Down(hit.gameObject, Middle(hit), out PointerEventData e);
            EngineLoop.Frame();
            ExecuteEvents.Execute(drag, e, ExecuteEvents.beginDragHandler);
            e.delta = new Vector2(dx, dy) / 4f;
            for (int i = 0; i < 4; i++)
            {
                e.position += e.delta;
                EngineLoop.MousePos = e.position;
                ExecuteEvents.Execute(drag, e, ExecuteEvents.dragHandler);
                EngineLoop.Frame();
            }
            ExecuteEvents.Execute(drag, e, ExecuteEvents.endDragHandler);
            return true;
        }

        // what the input module does when the left button goes down on the object: enter, down (moving the selection);
        // the object that took the down is the one the click goes to
        static GameObject Down(GameObject hit, Vector2 at, out PointerEventData e)
        {
            EventSystem es = EventSystem.current;
            EngineLoop.MousePos = at;
            e = new PointerEventData(es) { button = PointerEventData.InputButton.Left, clickCount = 1, position = at };

            var chain = new List<GameObject>();
            for (Transform t = hit.transform; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (GameObject old in hovered)
                if (old != null && !chain.Contains(old)) ExecuteEvents.Execute(old, e, ExecuteEvents.pointerExitHandler);
            foreach (GameObject now in chain)
                if (!hovered.Contains(now)) ExecuteEvents.Execute(now, e, ExecuteEvents.pointerEnterHandler);
            hovered.Clear();
            hovered.AddRange(chain);

            if (es != null && ExecuteEvents.GetEventHandler<ISelectHandler>(hit) != es.currentSelectedGameObject) es.SetSelectedGameObject(null, e);
            GameObject click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
            return ExecuteEvents.ExecuteHierarchy(hit, e, ExecuteEvents.pointerDownHandler) ?? click;
        }

        // the selected field; one that is waiting to take the focus gets the frame it waits for
        static TMP_InputField Focused()
        {
            GameObject sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            TMP_InputField f = sel != null ? sel.GetComponent<TMP_InputField>() : null;
            if (f == null || !f.isActiveAndEnabled) return null;
            if (!f.isFocused) EngineLoop.Frame();
            return f != null && f.isFocused ? f : null;
        }

        // a key a frame, as a player types: a field that rebuilds itself on a change finds its focus again
        public static bool Type(string text)
        {
            foreach (char c in text ?? "")
            {
                TMP_InputField f = Focused();
                if (f == null) return false;
                f.Append(c);
                EngineLoop.Frame();
            }
            return true;
        }

        public static void Submit() => Focused()?.Submit();
    }
}
