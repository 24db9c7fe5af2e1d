using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Cymerio
{
    // A raycaster that always sorts ahead of every other canvas.
    internal sealed class TopRaycaster : GraphicRaycaster
    {
        /// <summary>
        /// Both priorities at int.MaxValue, so the EventSystem ranks this raycaster's hits ahead of
        /// every other canvas.
        /// </summary>
        public override int sortOrderPriority { get { return int.MaxValue; } }
        public override int renderOrderPriority { get { return int.MaxValue; } }
    }

    // Drag a window by the pill at its middle; double-click to put it back in the middle.
    internal sealed class WindowDrag : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
    {
        public RectTransform Window;
        public Func<Vector2, Vector2> Clamp;
        public Action<Vector2> Moving, Moved;
        public Vector2 Center;

        public void OnPointerDown(PointerEventData e) { dragged = false; }
        public void OnBeginDrag(PointerEventData e) { dragged = true; }
        public void OnDrag(PointerEventData e)
        {
            Canvas root = Window.GetComponentInParent<Canvas>();
            // The drag delta is in screen pixels, and dividing by the root canvas scale gives
            // canvas units. At scale 2, a 10px delta moves the window 5 units. It falls back to 1
            // with no canvas or a zero scale, so it never divides by zero.
            float scale = root != null && root.rootCanvas.scaleFactor > 0 ? root.rootCanvas.scaleFactor : 1f;
            Window.anchoredPosition = Clamp(Window.anchoredPosition + e.delta / scale);
            Moving(Window.anchoredPosition);
        }
        public void OnEndDrag(PointerEventData e) { lastDrag = Time.unscaledTime; Moved(Window.anchoredPosition); }
        public void OnPointerClick(PointerEventData e)
        {
            // Recentres only on a double-click with no drag during the press, and at least 0.5s
            // after the last drag ended. That way a drag's release isn't taken for a click.
            if (e.clickCount < 2 || dragged || Time.unscaledTime - lastDrag < 0.5f) return;
            Window.anchoredPosition = Center;
            Moved(Center);
        }

        /// <summary>
        /// Static, so every WindowDrag shares these two values.
        /// </summary>
        private static bool dragged;
        private static float lastDrag = -10f;
    }

    // A settings chip. Hovering it fills it with the accent; moving off restores its idle colours.
    // Pointer enter and exit are passed on to the row it belongs to.
    internal sealed class Chip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Image Back;
        public TextMeshProUGUI Label;
        public Selectable Row;
        public Color Idle, IdleText;

        public void OnPointerEnter(PointerEventData e)
        {
            Back.color = UI.Txt; Label.color = UI.OnFill;
            // Forwarded so the row it belongs to still gets its own hover state while the chip
            // takes the pointer.
            if (Row != null) ExecuteEvents.Execute(Row.gameObject, e, ExecuteEvents.pointerEnterHandler);
        }
        public void OnPointerExit(PointerEventData e)
        {
            Back.color = Idle; Label.color = IdleText;
            if (Row != null) ExecuteEvents.Execute(Row.gameObject, e, ExecuteEvents.pointerExitHandler);
        }
    }

    // A picking surface: reports a local position as 0..1 across the box it sits in.
    internal sealed class DragArea : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        public Action<Vector2> OnPick;

        private void Handle(PointerEventData e)
        {
            RectTransform r = (RectTransform)transform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(r, e.position, e.pressEventCamera, out Vector2 p)) return;
            Rect rect = r.rect;
            // Measured from the rect's lower-left corner, then clamped. With rect x -50, width 100
            // and p.x 0, this gives 0.5.
            if (OnPick != null) OnPick(new Vector2(Mathf.Clamp01((p.x - rect.x) / rect.width), Mathf.Clamp01((p.y - rect.y) / rect.height)));
        }
        public void OnPointerDown(PointerEventData e) { Handle(e); }
        public void OnDrag(PointerEventData e) { Handle(e); }
    }

    // Shows its text as a tooltip while the pointer is over it.
    internal sealed class TipArea : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler
    {
        public string Text;
        public void OnPointerEnter(PointerEventData e) { if (Shell.I != null) Shell.I.ShowTip(Text, e.position); }
        public void OnPointerMove(PointerEventData e) { if (Shell.I != null) Shell.I.MoveTip(e.position); }
        public void OnPointerExit(PointerEventData e) { if (Shell.I != null) Shell.I.HideTip(); }
    }

    // The menu's own button sounds, looked up from PauseManager rather than loaded from disk,
    // so every one of them still plays the way the game normally does. Hover sounds are held
    // back for a moment after a press or click, so a click isn't followed by a hover sound.
    internal sealed class MenuSound : MonoBehaviour, IPointerEnterHandler, IPointerDownHandler
    {
        private const int Hover = 0, Press = 1, Clicked = 2;

        private Selectable sel;

        private void Awake()
        {
            sel = GetComponent<Selectable>();
            Button b = sel as Button;
            if (b != null) b.onClick.AddListener(() => Play(Clicked));
        }

        /// <summary>
        /// No sounds while the game is unfocused or the control can't be used.
        /// </summary>
        private bool Live { get { return Application.isFocused && (sel == null || sel.IsInteractable()); } }

        public void OnPointerEnter(PointerEventData e)
        {
            // Hover stays quiet for 0.3s after any press or click.
            if (Live && Time.unscaledTime - lastClick > 0.3f) Play(Hover);
        }

        public void OnPointerDown(PointerEventData e)
        {
            if (Live && e.button == PointerEventData.InputButton.Left) Play(Press);
        }

        private static void Play(int kind)
        {
            // Press and Clicked stamp the time. Hover never does, so hovers can't suppress each
            // other.
            if (kind > 0) lastClick = Time.unscaledTime;
            try
            {
                PauseManager pm = PauseManager.Instance;
                if (pm == null || SoundManager.Instance == null) return;
                // Clicked falls through to the release clip.
                AudioClip c = kind == Press ? pm.pressMenuClip : kind == Hover ? pm.genericMenuClip : pm.releaseMenuClip;
                if (c != null) pm.PlayMenuClip(c);
            }
            catch { }
        }

        /// <summary>
        /// Static, so a click on one button also holds back the hover sound of the next.
        /// </summary>
        private static float lastClick = -10f;
    }

    // A line drawn to a set of points. Hover it for the nearest one's value.
    internal sealed class GraphHover : MonoBehaviour, IPointerMoveHandler, IPointerExitHandler
    {
        public Vector2[] Points;
        public string[] Labels;
        public RectTransform Marker;

        private int shown = -1;

        public void OnPointerMove(PointerEventData e)
        {
            if (Points == null || Points.Length == 0 || Shell.I == null) return;
            RectTransform r = (RectTransform)transform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(r, e.position, e.enterEventCamera, out Vector2 local))
                return;
            Rect rect = r.rect;
            // Pointer x as a 0..1 fraction of the width. Point x values are compared on the same
            // scale.
            float x = (local.x - rect.x) / rect.width;

            // Linear scan for the nearest x. On a tie, the lower index wins.
            int best = 0;
            for (int i = 1; i < Points.Length; i++)
                if (Mathf.Abs(Points[i].x - x) < Mathf.Abs(Points[best].x - x)) best = i;

            if (Marker != null)
            {
                Marker.gameObject.SetActive(true);
                // Points are fractions of the rect, scaled to its size. In a 200x80 rect, (0.5,
                // 0.25) places the marker at (100, 20).
                Marker.anchoredPosition = new Vector2(Points[best].x * rect.width, Points[best].y * rect.height);
            }
            // The tip text is reset only when the nearest point changes; otherwise the tip just
            // follows the pointer.
            if (best != shown)
            {
                shown = best;
                // Labels needs at least as many entries as Points.
                Shell.I.ShowTip(Labels[best], e.position);
            }
            else Shell.I.MoveTip(e.position);
        }

        public void OnPointerExit(PointerEventData e)
        {
            // Reset so the next entry shows the tip again, even for the same point.
            shown = -1;
            if (Marker != null) Marker.gameObject.SetActive(false);
            if (Shell.I != null) Shell.I.HideTip();
        }
    }
}
