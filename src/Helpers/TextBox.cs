/*
 * Builds a styled single-line text field on a TMP_InputField subclass and looks after its caret.
 * Make lays out a background, edge, optional icon and prefix, and a masked viewport holding the
 * text and placeholder labels, then adds and configures the component while the object is inactive
 * before switching it on. While a field is focused, LateUpdate re-applies a requested caret
 * position for a few frames, runs its own caret blink, and writes its key, caret and frame into
 * static fields shared by every instance. A field built with the same Key within two frames of
 * that record opens focused with the caret where it was, so a rebuilt UI keeps typing in place.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Cymerio
{
    internal sealed class TextBox : TMP_InputField
    {
        /// <summary>
        /// Settings read by Make; only Filter, Changed and Left outlive the call, captured by the
        /// listeners it registers.
        /// </summary>
        public sealed class Options
        {
            public string Text = "";
            public float Size = 18f;
            public string Prefix;
            public bool Icon;
            public string Placeholder;
            /// <summary>
            /// Passed straight to characterLimit, where 0 means no limit in TMP.
            /// </summary>
            public int Limit;
            /// <summary>
            /// Runs on each typed character through onValidateInput, and its result is inserted in
            /// place of that character.
            /// </summary>
            public System.Func<char, char> Filter;
            public System.Action<string> Changed;
            /// <summary>
            /// Called with the text both from onEndEdit and from onDeselect, so one edit can reach
            /// it more than once.
            /// </summary>
            public System.Action<string> Left;
            /// <summary>
            /// A non-null Key turns on caret restoring across rebuilds and turns off escape-restore
            /// and select-all on focus.
            /// </summary>
            public string Key;
            /// <summary>
            /// Opens the field focused with the caret after the last character of Text.
            /// </summary>
            public bool Focus;
        }

        private Image edge;
        private TextMeshProUGUI hint;

        private string key;
        /// <summary>
        /// Frames left in which LateUpdate re-applies pendingCaret; Make sets it to 4.
        /// </summary>
        private int caretFrames;
        /// <summary>
        /// Caret index still to be applied, or -1 when there is none.
        /// </summary>
        private int pendingCaret = -1;
        /// <summary>
        /// Text at the moment the caret was requested; any edit after that cancels the request.
        /// </summary>
        private string pendingText;
        /// <summary>
        /// Shared by all instances: the last focused key, its caret and the frame it was seen; the
        /// start value of -10 keeps Make's two-frame check false until a keyed field has been
        /// focused.
        /// </summary>
        private static string focusKey;
        private static int focusCaret;
        private static int focusFrame = -10;

        /// <summary>
        /// Frame of the latest LateUpdate in which any TextBox was focused.
        /// </summary>
        public static int LastTypingFrame { get; private set; } = -10;

        /// <summary>
        /// Hands the scroll event to the nearest handler above this object without calling base, so
        /// the wheel scrolls a containing view instead of this field.
        /// </summary>
        public override void OnScroll(PointerEventData e)
        {
            if (transform.parent != null)
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, e, ExecuteEvents.scrollHandler);
        }

        // the blink restarts whenever the text or the cursor changes, so the caret is visible while typing
        private string blinkText;
        /// <summary>
        /// -1 never equals a real position, so the first Blink starts the timer.
        /// </summary>
        private int blinkPos = -1;
        private float lastInput;
        private bool caretShown = true;

        private void Blink()
        {
            // Any edit or caret move restarts the cycle, so the caret is visible right after
            // input.
            if (text != blinkText || stringPosition != blinkPos)
            {
                blinkText = text;
                blinkPos = stringPosition;
                lastInput = Time.unscaledTime;
            }

            // A 1.06 s cycle with the caret visible for the first 0.53 s: 0.6 s after input gives
            // 0.6, hidden; 1.1 s gives 0.04, shown again.
            bool show = (Time.unscaledTime - lastInput) % 1.06f < 0.53f;
            // caretColor is written only when visibility flips, not every frame.
            if (show == caretShown)
                return;

            caretShown = show;
            Color c = UI.Txt;
            c.a = show ? 1f : 0f;
            caretColor = c;
        }

        // entering a text field moves the cursor to the end; keep it where it was
        protected override void LateUpdate()
        {
            base.LateUpdate();

            if (pendingCaret >= 0 && isFocused)
            {
                // The request is dropped once the text differs from what Make saw or the four
                // frames are spent.
                if (text != pendingText || caretFrames <= 0)
                {
                    pendingCaret = -1;
                }
                else
                {
                    // Clamped in case the text is shorter than the saved caret: text "abc" with
                    // pendingCaret 5 gives 3.
                    int p = Mathf.Clamp(pendingCaret, 0, text.Length);
                    // Setting the anchor and focus positions too leaves no selection, which undoes
                    // select-all or the jump to the end on activation.
                    stringPosition = selectionStringFocusPosition = selectionStringAnchorPosition = p;
                    caretFrames--;
                }
            }

            if (isFocused)
                Blink();

            if (isFocused)
            {
                LastTypingFrame = Time.frameCount;

                // remember where we are so a rebuilt field with the same key finds the cursor again
                if (key != null)
                {
                    // LateUpdate refreshes this every frame the field is focused, so a replacement
                    // built within two frames can match it in Make.
                    focusKey = key;
                    focusCaret = stringPosition;
                    focusFrame = Time.frameCount;
                }
            }
        }

        /// <summary>
        /// Builds the field under parent at x, y with size w by h and returns the component already
        /// active, and already focused when restored or when Focus is set.
        /// </summary>
        public static TextBox Make(Transform parent, float x, float y, float w, float h, Options o)
        {
            Image bg = UI.Panel(parent, FieldStyle.Fill, UI.RoundSmall);
            bg.raycastTarget = true;
            UI.At(bg.rectTransform, x, y, w, h);

            Image edge = UI.Edge(bg, FieldStyle.EdgeIdle, true);
            edge.raycastTarget = false;

            // Left padding for the text: 12 by default, 40 when the icon takes the first slot.
            float inset = 12f;

            if (o.Icon)
            {
                var icon = UI.Node("icon", bg.transform).gameObject.AddComponent<RawImage>();
                icon.texture = FieldStyle.Icon();
                icon.color = UI.Mix(0.50f);
                icon.raycastTarget = false;
                // Centred vertically; with h = 36 the 18-pixel icon sits at y = 9.
                UI.At(icon.rectTransform, 12f, (h - 18f) / 2f, 18f, 18f);
                inset = 40f;
            }

            if (!string.IsNullOrEmpty(o.Prefix))
            {
                var lp = UI.Label(bg.transform, o.Prefix, o.Size, UI.Txt, TextAlignmentOptions.Left);
                lp.enableWordWrapping = false;
                lp.raycastTarget = false;
                lp.characterSpacing = 0f;
                UI.Fill(lp.rectTransform, 0f);
                lp.margin = Vector4.zero;
                // Measured with zero margin so the width covers only the prefix text; then the
                // margin shifts it right by inset and inset grows past it, for example 40 + 30 + 2
                // = 72.
                float pw = lp.GetPreferredValues(o.Prefix).x;
                lp.margin = new Vector4(inset, 0f, 0f, 0f);
                inset += pw + 2f;
            }

            var area = UI.Node("area", bg.transform);
            area.anchorMin = Vector2.zero;
            area.anchorMax = Vector2.one;
            // The viewport runs from inset to 10 pixels short of the right edge, and RectMask2D
            // clips text that scrolls past it.
            area.offsetMin = new Vector2(inset, 0f);
            area.offsetMax = new Vector2(-10f, 0f);
            area.gameObject.AddComponent<RectMask2D>();

            var content = UI.Label(area, "", o.Size, UI.Txt, TextAlignmentOptions.Left);
            content.enableWordWrapping = false;
            content.richText = false;
            UI.Fill(content.rectTransform, 0f);
            content.margin = Vector4.zero;

            TextMeshProUGUI hint = null;
            if (!string.IsNullOrEmpty(o.Placeholder))
            {
                hint = UI.Label(area, o.Placeholder, o.Size, UI.Mix(0.45f), TextAlignmentOptions.Left);
                hint.enableWordWrapping = false;
                hint.raycastTarget = false;
                UI.Fill(hint.rectTransform, 0f);
                hint.margin = Vector4.zero;
            }

            var go = bg.gameObject;
            go.SetActive(false); // TMP needs awake/onenable to run before SetTextWithoutNotify

            var input = go.AddComponent<TextBox>();
            input.edge = edge;
            input.hint = hint;
            input.key = o.Key;
            input.textViewport = area;
            input.textComponent = content;
            input.placeholder = hint;
            input.targetGraphic = bg;
            input.transition = Selectable.Transition.None;
            input.navigation = new Navigation { mode = Navigation.Mode.None };
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.contentType = TMP_InputField.ContentType.Custom;
            input.characterValidation = TMP_InputField.CharacterValidation.None;
            input.characterLimit = o.Limit;
            input.richText = false;
            // Keyed fields keep their text on escape and their caret on focus, so a rebuilt field
            // does not jump or select everything.
            input.restoreOriginalTextOnEscape = o.Key == null;
            input.onFocusSelectAll = o.Key == null;

            if (o.Filter != null)
            {
                var f = o.Filter;
                // The string and index are ignored; only the character goes through Filter.
                input.onValidateInput = (s, i, c) => f(c);
            }

            input.customCaretColor = true;
            input.caretColor = UI.Txt;
            input.caretWidth = 2;
            input.caretBlinkRate = 0f; // blinking is handled in Blink
            input.selectionColor = UI.A(UI.Txt, 0.35f);

            // Set before any listener is attached and without notify, so Changed never receives
            // the initial text.
            input.SetTextWithoutNotify(o.Text ?? "");

            if (o.Changed != null)
                input.onValueChanged.AddListener(v => { if (input.key != null) { focusKey = input.key; focusCaret = input.stringPosition; focusFrame = Time.frameCount; } o.Changed(v); });

            if (o.Left != null)
                input.onEndEdit.AddListener(v => o.Left(v));

            input.onSelect.AddListener(v =>
            {
                // The placeholder is hidden with alpha rather than deactivated, and onDeselect
                // brings it back the same way.
                input.edge.color = FieldStyle.EdgeTyping;
                if (input.hint != null)
                    input.hint.alpha = 0f;
            });

            input.onDeselect.AddListener(v =>
            {
                input.edge.color = FieldStyle.EdgeIdle;
                if (input.hint != null)
                    input.hint.alpha = 1f;
                if (o.Left != null)
                    o.Left(input.text);
            });

            go.AddComponent<MenuSound>();
            go.SetActive(true);

            // Restored only when the key matches and the record is at most two frames old: a
            // record from frame 100 matches a build at frame 102 but not at 103.
            bool restored = o.Key != null && o.Key == focusKey && Time.frameCount - focusFrame <= 2;
            if (restored || o.Focus)
            {
                // A restored field gets its saved caret; a plain Focus field gets the end of its
                // text.
                input.pendingCaret = restored ? focusCaret : input.text.Length;
                input.pendingText = input.text;
                input.caretFrames = 4; // a new level takes a few frames to swap the ui in
                // Select followed by ActivateInputField puts the field into editing at once;
                // LateUpdate then holds the caret for the next four frames.
                input.Select();
                input.ActivateInputField();
            }

            return input;
        }
    }
}
