// Stand-in for UnityEngine.UI (Unity UI): Graphic, MaskableGraphic, Image, RawImage, Mask, RectMask2D, CanvasScaler, GraphicRaycaster.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // nothing is drawn: a graphic is its colour, material and box
    public abstract class Graphic : UIBehaviour
    {
        protected Color m_Color = Color.white;
        Material m_Material;
        internal Color tint = Color.white;   // the selectable's state colour laid over the graphic

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget = true;
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);

        /// <summary>
        /// The tint is set at once, and duration, ignoreTimeScale and useAlpha are ignored. Unity
        /// fades the colour over the duration and leaves alpha alone unless useAlpha is true.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { tint = targetColor; }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1 }

        public Sprite sprite;
        public Type type;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public class RectMask2D : UIBehaviour { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;

        // Unity's blend of the width and height ratios, taken in log space
        internal float Factor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            float w = Mathf.Log(Screen.width / Mathf.Max(1f, referenceResolution.x), 2f);
            float h = Mathf.Log(Screen.height / Mathf.Max(1f, referenceResolution.y), 2f);
            return Mathf.Pow(2f, Mathf.Lerp(w, h, matchWidthOrHeight));
        }
    }

    public class GraphicRaycaster : UIBehaviour
    {
        Canvas Canvas => GetComponent<Canvas>();
        public virtual int sortOrderPriority => Canvas != null && Canvas.renderMode == RenderMode.ScreenSpaceOverlay ? Canvas.sortingOrder : int.MinValue;
        public virtual int renderOrderPriority => Canvas != null && Canvas.renderMode == RenderMode.ScreenSpaceOverlay ? Canvas.sortingOrder : int.MinValue;
    }
}
