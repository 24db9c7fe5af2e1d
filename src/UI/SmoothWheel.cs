using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Cymerio
{
    // Wheel notches here move one size and the list glides to it.
    internal sealed class SmoothWheel : MonoBehaviour, IScrollHandler
    {
        private const float PerNotch = 50f;     // px of content per notch
        private const float Rate = 15f;         // how fast the glide closes

        private ScrollRect scroll;
        private float target;                   // resting content y
        private bool gliding;
        private float exact;                    // where the glide has got to, kept unrounded
        private float lastSet;
        private bool placed;                    // we were the one to move it last

        /// <summary>
        /// Zero sensitivity stops ScrollRect's own wheel handling, so only this glide moves the
        /// content.
        /// </summary>
        public void Init(ScrollRect sr) { scroll = sr; sr.scrollSensitivity = 0f; }

        /// <summary>
        /// The furthest the content can scroll. It is 0 when the content fits the viewport.
        /// </summary>
        private float Most()
        {
            if (scroll == null || scroll.content == null || scroll.viewport == null) return 0f;
            return Mathf.Max(0f, scroll.content.rect.height - scroll.viewport.rect.height);
        }

        // Whole notches count as one each; smaller fractions, as trackpads send, move by their size.
        public void OnScroll(PointerEventData e)
        {
            if (scroll == null || scroll.content == null) return;
            float step = e.scrollDelta.y;
            // For example, a delta of 3 moves one notch (50px), while 0.4 moves 20px.
            if (Mathf.Abs(step) >= 1f) step = Mathf.Sign(step);
            if (!gliding)
            {
                // Start from where the content is, not from a stored int, or a
                // glide that ended mid-scroll jumps back to the last whole notch.
                target = exact = scroll.content.anchoredPosition.y;
                placed = false;
            }
            // While a glide runs, notches add to the target, so fast wheeling builds up distance
            // instead of restarting.
            target = Mathf.Clamp(target - step * PerNotch, 0f, Most());
            gliding = true;
        }

        private void Update()
        {
            if (!gliding || scroll == null || scroll.content == null) return;
            Vector2 pos = scroll.content.anchoredPosition;
            if (placed && Mathf.Abs(pos.y - lastSet) > 0.5f)   // moved without us: a drag or a page reset
            {
                gliding = false;
                placed = false;
                return;
            }
            // Easing that doesn't depend on frame rate. At 60 fps t is about 0.22, so each frame
            // closes about a fifth of the gap. Unscaled time keeps it moving while the game is
            // paused.
            float t = 1f - Mathf.Exp(-Rate * Time.unscaledDeltaTime);
            float got = Mathf.Lerp(exact, target, t);
            // Snaps to the target within 0.1 so the glide ends.
            if (Mathf.Abs(got - target) < 0.1f) { got = target; gliding = false; }
            // Resting on a physical pixel. Deltas and maxScroll can be sub-pixel and
            // that isn't our value to round off.
            Canvas cv = scroll.content.GetComponentInParent<Canvas>();
            float f = cv != null && cv.rootCanvas.scaleFactor > 0f ? cv.rootCanvas.scaleFactor : 1f;
            exact = got;
            float y = Mathf.Round(got * f) / f;
            float most = Most();
            // Set through the normalised position, where content y 0 is the top and maps to 1.
            if (most > 0f) scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(y / most);
            else { pos.y = 0f; scroll.content.anchoredPosition = pos; }
            // Read back after setting, because ScrollRect may clamp the value.
            lastSet = scroll.content.anchoredPosition.y;
            // Claimed only while still gliding. After the final frame, outside moves are no longer
            // checked.
            placed = gliding;
        }
    }
}
