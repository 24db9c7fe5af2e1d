/*
 * Scales its object from 0.2×Size up to Size over 0.35 seconds. An attached LineRenderer's width
 * shrinks to zero over the same time, and then the object destroys itself.
 */
using UnityEngine;

namespace Cymerio
{
    /// <summary>Grows to Size and thins out, then goes.</summary>
    internal sealed class PuffFade : MonoBehaviour
    {
        public float Size = 1f;
        private const float Life = 0.35f;
        private float age;
        private LineRenderer line;
        private float width;

        private void Start()
        {
            line = GetComponent<LineRenderer>();
            if (line != null) width = line.widthMultiplier;
            // Size has to be set before Start runs, because this first scale and every later one
            // are taken from it.
            transform.localScale = Vector3.one * (Size * 0.2f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Example: at age 0.175 seconds, t is 0.5, so the scale is 0.6×Size and the line is
            // half its starting width.
            float t = Mathf.Clamp01(age / Life);
            transform.localScale = Vector3.one * (Size * Mathf.Lerp(0.2f, 1f, t));
            if (line != null) line.widthMultiplier = width * (1f - t);
            if (t >= 1f) Destroy(gameObject);
        }
    }
}
