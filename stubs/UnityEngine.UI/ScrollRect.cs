// Stand-in for UnityEngine.UI.ScrollRect and Scrollbar (Unity UI package): content/viewport references and scroll positions.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content;
        public RectTransform viewport;

        /// <summary>
        /// Both positions are plain stored numbers here; Unity computes them from the content and
        /// viewport bounds and moves the content when one is set.
        /// </summary>
        private float m_VerticalPosition = 1f;   // 1 = top
        private float m_HorizontalPosition;      // 0 = left
        [SerializeField] private Scrollbar m_VerticalScrollbar;

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set { m_VerticalScrollbar = value; if (value != null) value.SetValueWithoutNotify(m_VerticalPosition); }
        }

        public float verticalNormalizedPosition
        {
            get => m_VerticalPosition;
            set
            {
                m_VerticalPosition = Mathf.Clamp01(value);
                if (m_VerticalScrollbar != null) m_VerticalScrollbar.SetValueWithoutNotify(m_VerticalPosition);
            }
        }

        public float horizontalNormalizedPosition { get => m_HorizontalPosition; set => m_HorizontalPosition = Mathf.Clamp01(value); }
    }

    public class Scrollbar : Selectable
    {
        [SerializeField] private float m_Value;
        [SerializeField] private float m_Size = 0.2f;

        public UnityEvent<float> onValueChanged { get; set; } = new UnityEvent<float>();

        public float value { get => m_Value; set => Set(value, true); }
        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp01(input);
            if (m_Value == v) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }
}
