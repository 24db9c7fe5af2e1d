// Stand-in for UnityEngine (Unity UI module): RectTransform, RectTransformUtility, Canvas, CanvasGroup, RenderMode.

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    // A box laid out inside its parent's box. Every canvas here maps straight onto the screen:
    // the root canvas's box is the screen divided by its scale, its middle at the screen's middle.
    public class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f), m_AnchoredPosition, m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        // under a plain Transform the anchored position is the local position
        public Vector2 anchoredPosition
        {
            get => parent is RectTransform ? m_AnchoredPosition : (Vector2)m_localPosition;
            set
            {
                if (parent is RectTransform) m_AnchoredPosition = value;
                else m_localPosition = new Vector3(value.x, value.y, m_localPosition.z);
            }
        }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                anchoredPosition += Vector2.Scale(d, m_Pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Canvas root = RootCanvas();
                Vector2 size;
                Vector2 pv = m_Pivot;
                if (root != null)
                {
                    size = new Vector2(Screen.width, Screen.height) / Mathf.Max(0.0001f, root.scaleFactor);
                    pv = new Vector2(0.5f, 0.5f);
                }
                else size = Vector2.Scale(ParentSize(), m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-pv.x * size.x, -pv.y * size.y, size.x, size.y);
            }
        }

        // the screen corners, bottom left first, clockwise
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // Rotation is never applied and the corners are screen points. Unity gives rotated
            // world positions, which equal screen pixels only under an overlay canvas.
            Rect r = rect;
            fourCornersArray[0] = ToScreen(new Vector2(r.xMin, r.yMin));
            fourCornersArray[1] = ToScreen(new Vector2(r.xMin, r.yMax));
            fourCornersArray[2] = ToScreen(new Vector2(r.xMax, r.yMax));
            fourCornersArray[3] = ToScreen(new Vector2(r.xMax, r.yMin));
        }

        // the canvas this box is the root of, when it is a screen canvas's own box
        Canvas RootCanvas()
        {
            Canvas c = GetComponent<Canvas>();
            return c != null && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace ? c : null;
        }

        Vector2 ParentSize() => parent is RectTransform p ? p.rect.size : Vector2.zero;

        // where the pivot sits in the parent's space
        internal Vector2 LocalPivot()
        {
            if (!(parent is RectTransform p)) return m_localPosition;
            Rect pr = p.rect;
            Vector2 at = new Vector2(Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return pr.min + Vector2.Scale(pr.size, at) + m_AnchoredPosition;
        }

        internal Vector2 ToScreen(Vector2 local)
        {
            Canvas root = RootCanvas();
            if (root != null) return new Vector2(Screen.width, Screen.height) * 0.5f + local * root.scaleFactor;
            Vector2 q = Vector2.Scale(local, (Vector2)m_localScale) + LocalPivot();
            return parent is RectTransform p ? p.ToScreen(q) : q;
        }

        internal Vector2 FromScreen(Vector2 screen)
        {
            Canvas root = RootCanvas();
            if (root != null) return (screen - new Vector2(Screen.width, Screen.height) * 0.5f) / Mathf.Max(0.0001f, root.scaleFactor);
            Vector2 q = (parent is RectTransform p ? p.FromScreen(screen) : screen) - LocalPivot();
            Vector3 s = m_localScale;
            return new Vector2(s.x != 0f ? q.x / s.x : 0f, s.y != 0f ? q.y / s.y : 0f);
        }

        // the Transform's placement follows the layout; a root screen canvas sits at the screen's middle, scaled
        public override Vector3 localPosition
        {
            get
            {
                if (RootCanvas() != null) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                Vector2 p = LocalPivot();
                return new Vector3(p.x, p.y, m_localPosition.z);
            }
            set
            {
                if (parent is RectTransform) m_AnchoredPosition += (Vector2)value - LocalPivot();
                m_localPosition = value;
            }
        }

        public override Vector3 localScale
        {
            get { Canvas root = RootCanvas(); return root != null ? Vector3.one * root.scaleFactor : m_localScale; }
            set => m_localScale = value;
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            // cam is ignored, so any non-null rect gives true. Unity casts the screen point
            // through the camera and gives false when it misses the rectangle's plane.
            if (rect == null) return false;
            localPoint = rect.FromScreen(screenPoint);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public sealed class Canvas : Behaviour
    {
        internal override void Added() { UnityEngine.UI.UiDriver.EnsureRect(gameObject); }

        public RenderMode renderMode;
        public Camera worldCamera;
        public float planeDistance = 100f;
        public int sortingOrder;
        float m_ScaleFactor = 1f;

        // the scaler on a root canvas sets its scale from the screen
        public float scaleFactor
        {
            get
            {
                // The scaler's factor is worked out on every read, so a set value is ignored while
                // an enabled scaler sits on the root canvas. Unity's scaler instead writes the
                // factor into the canvas when it updates.
                var scaler = isRootCanvas ? GetComponent<UnityEngine.UI.CanvasScaler>() : null;
                if (scaler != null && scaler.enabled) return scaler.Factor();
                return isRootCanvas ? m_ScaleFactor : rootCanvas.scaleFactor;
            }
            set => m_ScaleFactor = value;
        }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }

        // layout is worked out when it is read, so there is nothing waiting to be brought up to date
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }
}
