// Stand-in for TMPro.TMP_InputField (TextMesh Pro): text, focus and edit events; the host types and submits through it.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        [SerializeField] private string m_Text = "";
        [SerializeField] private TMP_Text m_TextComponent;
        [System.NonSerialized] private bool m_Focused;

        public UnityEvent<string> onSelect { get; set; } = new UnityEvent<string>();
        public UnityEvent<string> onDeselect { get; set; } = new UnityEvent<string>();
        public UnityEvent<string> onValueChanged { get; set; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; set; } = new UnityEvent<string>();
        public UnityEvent<string> onSubmit { get; set; } = new UnityEvent<string>();

        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; ShowText(); } }

        /// <summary>Fires onValueChanged only when the text really changes.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_Text == value) return;
                m_Text = value;
                ShowText();
                onValueChanged.Invoke(m_Text);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            m_Text = input ?? "";
            ShowText();
        }

        private void ShowText()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
        }

        /// <summary>True after Select/ActivateInputField until deselected.</summary>
        public bool isFocused => m_Focused;

        public void ActivateInputField() => m_Focused = true;

        public override void OnSelect(BaseEventData eventData)
        {
            m_Focused = true;
            onSelect.Invoke(m_Text);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            m_Focused = false;
            onDeselect.Invoke(m_Text);
        }

        /// <summary>A click on the field selects it and gives it focus, as the event system does.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            Select();
            ActivateInputField();
        }

        /// <summary>Host: the user selects the field, types text (onValueChanged), leaves it (onEndEdit) and it is deselected.</summary>
        public void HostType(string text) => HostEdit(text, submit: false);

        /// <summary>Host: as HostType, but the user presses enter: onSubmit fires before onEndEdit.</summary>
        public void HostSubmit(string text) => HostEdit(text, submit: true);

        private void HostEdit(string input, bool submit)
        {
            if (!isActiveAndEnabled || !IsInteractable())
            {
                Debug.LogWarning($"[host] input field {name} is not active or not interactable");
                return;
            }
            Select();
            ActivateInputField();
            text = input;
            if (submit) onSubmit.Invoke(m_Text);
            onEndEdit.Invoke(m_Text);
            Deselect();
        }
    }
}
