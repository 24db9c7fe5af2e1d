// Stand-in for TMPro (TextMesh Pro): TMP_InputField (focus, caret, typing through UiDriver.Type, Escape and Backspace), TMP_Dropdown.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler, IScrollHandler
    {
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public enum ContentType { Standard = 0, Custom = 9 }
        public enum CharacterValidation { None = 0 }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        string m_Text = "";
        bool allowInput, activateNext;
        int anchor, focus;

        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public LineType lineType;
        public ContentType contentType;
        public CharacterValidation characterValidation;
        public int characterLimit;
        public bool richText = true;
        public bool restoreOriginalTextOnEscape = true;
        public bool onFocusSelectAll = true;
        public OnValidateInput onValidateInput;
        public bool customCaretColor;
        public Color caretColor = new Color(0.2f, 0.2f, 0.2f, 1f);
        public int caretWidth = 1;
        public float caretBlinkRate = 0.85f;
        public Color selectionColor = new Color(0.66f, 0.8f, 1f, 0.75f);

        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
        public UnityEvent<string> onSubmit = new UnityEvent<string>();
        public UnityEvent<string> onSelect = new UnityEvent<string>();
        public UnityEvent<string> onDeselect = new UnityEvent<string>();

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        public bool isFocused => allowInput;

        public int stringPosition { get => focus; set => anchor = focus = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionStringAnchorPosition { get => anchor; set => anchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionStringFocusPosition { get => focus; set => focus = Mathf.Clamp(value, 0, m_Text.Length); }

        void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            anchor = Mathf.Min(anchor, value.Length);
            focus = Mathf.Min(focus, value.Length);
            Label();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        // the shown text follows the field; the placeholder shows while it is empty
        void Label()
        {
            if (textComponent != null) textComponent.text = m_Text;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
        }

        public void ActivateInputField()
        {
            if (textComponent == null || !isActiveAndEnabled) return;
            activateNext = true;
        }

        // activation lands in the next LateUpdate, as in TMP
        void ActivateNow()
        {
            if (!activateNext) return;
            activateNext = false;
            allowInput = true;
            if (onFocusSelectAll) { anchor = 0; focus = m_Text.Length; }
            else anchor = focus = m_Text.Length;
            Label();
        }

        public void DeactivateInputField()
        {
            activateNext = false;
            if (!allowInput) return;
            allowInput = false;
            anchor = focus;
            onEndEdit.Invoke(m_Text);
        }

        // the keys of the frame: Escape ends editing, Backspace deletes the selection or the character before the caret
        protected virtual void LateUpdate()
        {
            ActivateNow();
            // Escape only ends editing and keeps the typed text; restoreOriginalTextOnEscape is
            // never read, whereas TMP puts back the text from before editing when that flag is
            // true.
            if (allowInput && (EventSystem.current == null || EventSystem.current.currentSelectedGameObject != gameObject || Input.GetKeyDown(KeyCode.Escape))) DeactivateInputField();
            // Backspace is the only editing key read here, once per key press; TMP also handles
            // Delete, the arrow keys, Home, End and clipboard shortcuts.
            if (!allowInput || !Input.GetKeyDown(KeyCode.Backspace) || Mathf.Max(anchor, focus) == 0) return;
            int from = anchor != focus ? Mathf.Min(anchor, focus) : focus - 1;
            m_Text = m_Text.Remove(from, Mathf.Max(anchor, focus) - from);
            anchor = focus = from;
            Label();
            onValueChanged.Invoke(m_Text);
        }

        // one typed character: validated, kept within the limit, replacing the selection
        internal void Append(char c)
        {
            if (!allowInput) return;
            if ((c == '\n' || c == '\r') && lineType != LineType.MultiLineNewline) { Submit(); return; }
            if (onValidateInput != null) c = onValidateInput(m_Text, focus, c);
            if (c == '\0') return;
            int from = Mathf.Min(anchor, focus), to = Mathf.Max(anchor, focus);
            if (characterLimit > 0 && m_Text.Length - (to - from) >= characterLimit) return;
            m_Text = m_Text.Substring(0, from) + c + m_Text.Substring(to);
            anchor = focus = from + 1;
            Label();
            onValueChanged.Invoke(m_Text);
        }

        internal void Submit()
        {
            if (!allowInput) return;
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            base.OnPointerDown(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(m_Text);
        }

        /// <summary>
        /// An empty body, while TMP scrolls the text of a multi-line field that overflows its
        /// viewport.
        /// </summary>
        public virtual void OnScroll(PointerEventData eventData) { }
    }

    // The list opens as a child of the dropdown with one clickable row per option.
    public class TMP_Dropdown : Selectable, IPointerClickHandler
    {
        public class OptionData
        {
            public string text;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }

        // a row takes the press and the click, as the Toggle rows of TMP's list do
        sealed class Row : Selectable, IPointerClickHandler
        {
            public TMP_Dropdown Owner;
            public int Index;
            public void OnPointerClick(PointerEventData eventData) { Owner.value = Index; Owner.Hide(); }
        }

        List<OptionData> m_Options = new List<OptionData>();
        int m_Value;
        GameObject list;

        public TMP_Text captionText;
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        /// <summary>
        /// With no options the value is still set to 0 and onValueChanged still fires, while TMP's
        /// setter returns without any change when the option list is empty.
        /// </summary>
        void Set(int input, bool notify)
        {
            input = Mathf.Clamp(input, 0, Mathf.Max(0, m_Options.Count - 1));
            if (input == m_Value && m_Options.Count > 0) return;
            m_Value = input;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = m_Options.Count > 0 && m_Value < m_Options.Count ? m_Options[m_Value].text : "";
        }

        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshShownValue(); }

        public void AddOptions(List<string> options)
        {
            foreach (string s in options) m_Options.Add(new OptionData(s));
            RefreshShownValue();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            if (list != null) Hide();
            else Show();
        }

        /// <summary>
        /// Rows are bare objects built here with no template, layout or blocker, so the list closes
        /// only when the dropdown or a row is clicked; TMP clones its template and adds a blocker
        /// that closes the list on a click outside it.
        /// </summary>
        void Show()
        {
            list = new GameObject("Dropdown List", typeof(RectTransform));
            list.transform.SetParent(transform, false);
            for (int i = 0; i < m_Options.Count; i++)
            {
                var item = new GameObject("Item " + i + ": " + m_Options[i].text, typeof(RectTransform));
                item.transform.SetParent(list.transform, false);
                Row row = item.AddComponent<Row>();
                row.Owner = this;
                row.Index = i;
                var label = new GameObject("Item Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                label.transform.SetParent(item.transform, false);
                label.text = m_Options[i].text;
            }
        }

        void Hide()
        {
            if (list != null) Destroy(list);
            list = null;
        }
    }
}
