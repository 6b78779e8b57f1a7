// Stand-in for UnityEngine.UI.Selectable, Button and Toggle (Unity UI package): interactable state, selection, click events.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        private static Selectable s_Selected;

        [SerializeField] private bool m_Interactable = true;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        /// <summary>Own interactable flag and every enclosing CanvasGroup's.</summary>
        public virtual bool IsInteractable() => m_Interactable && HostPointer.CanvasGroupsAllow(gameObject, raycast: false);

        /// <summary>Makes this the selected object (one at a time); the previous one is deselected. No-op if already selected.</summary>
        public virtual void Select()
        {
            if (s_Selected == this) return;
            var previous = s_Selected;
            s_Selected = this;
            if (previous != null) previous.OnDeselect(null);
            OnSelect(null);
        }

        /// <summary>Clears the selection if this object holds it.</summary>
        internal void Deselect()
        {
            if (s_Selected != this) return;
            s_Selected = null;
            OnDeselect(null);
        }

        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        private UnityEvent m_OnClick = new UnityEvent();

        public UnityEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [SerializeField] private bool m_IsOn;

        public UnityEvent<bool> onValueChanged { get; set; } = new UnityEvent<bool>();

        /// <summary>Fires onValueChanged only when the value really changes.</summary>
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            isOn = !isOn;
        }
    }
}
