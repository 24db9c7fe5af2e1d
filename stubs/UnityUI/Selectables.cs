// Stand-in for UnityEngine.UI (Unity UI): Selectable, ColorBlock, Navigation, Button, Slider, Scrollbar, ScrollRect, InputField.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    /// <summary>
    /// Only press, select and deselect are taken, and select and deselect do nothing. Unity's
    /// Selectable also takes pointer enter, exit and up and moves its target graphic through the
    /// colour block's states, which nothing here does.
    /// </summary>
    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1 }

        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
        public bool interactable = true;

        // a canvas group above that turns interaction off wins
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            foreach (CanvasGroup g in GetComponentsInParent<CanvasGroup>(true))
                if (g.enabled && !g.interactable) return false;
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        // a press selects what can be navigated to
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick = new UnityEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        public RectTransform fillRect, handleRect;
        public Direction direction;
        public float minValue, maxValue = 1f;
        float m_Value;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        public float value
        {
            get => m_Value;
            set
            {
                float v = Mathf.Clamp(value, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
                if (v == m_Value) return;
                // fillRect and handleRect are not moved to show the value, as Unity's slider moves
                // them.
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }

        // the value follows the pointer across the handle's area, left to right (the one direction the mod uses)
        public virtual void OnDrag(PointerEventData eventData)
        {
            // Neither the button nor IsInteractable is checked, and direction is ignored. Unity
            // drags only with the left button on an active, interactable slider and sets the value
            // from where the pointer lies in the area.
            var area = handleRect != null ? handleRect.parent as RectTransform : null;
            float wide = area != null ? area.ToScreen(new Vector2(area.rect.width, 0f)).x - area.ToScreen(Vector2.zero).x : 0f;
            if (wide > 0f) value += eventData.delta.x / wide * (maxValue - minValue);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        public RectTransform handleRect;
        public Direction direction;
    }

    // the content slides inside the viewport; the normalised position is read from and written to it
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1 }

        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public UnityEvent<Vector2> onValueChanged = new UnityEvent<Vector2>();
        Vector2 last;

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        // the content's bottom and height and the view's bottom and height, in the view's space
        void Spans(out float cMin, out float cH, out float vMin, out float vH)
        {
            Rect c = content.rect, v = View.rect;
            cMin = content.LocalPivot().y + c.yMin;
            cH = c.height;
            vMin = v.yMin;
            vH = v.height;
        }

        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                Spans(out float cMin, out float cH, out float vMin, out float vH);
                if (cH <= vH) return vMin > cMin ? 1f : 0f;
                return (vMin - cMin) / (cH - vH);
            }
            set
            {
                if (content == null) return;
                Spans(out float cMin, out float cH, out float vMin, out float vH);
                float hidden = cH - vH;
                float d = vMin - value * hidden - cMin;
                if (Mathf.Abs(d) < 0.001f) return;
                content.anchoredPosition += new Vector2(0f, d);
            }
        }

        // Unity reports a moved content once a frame, after the frame's updates
        protected virtual void LateUpdate()
        {
            if (content == null) return;
            if (content.anchoredPosition != last)
            {
                last = content.anchoredPosition;
                // x is always 0 here, where Unity also sends the horizontal normalised position.
                onValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
            }
        }
    }

    // the legacy field, only asked whether it has focus
    public class InputField : Selectable
    {
        /// <summary>
        /// Always false, whereas Unity's InputField is true while it is being edited.
        /// </summary>
        public bool isFocused => false;
    }
}
