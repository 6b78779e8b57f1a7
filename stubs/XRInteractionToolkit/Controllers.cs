// Stand-in for XR Interaction Toolkit controllers and interactors (XRBaseController, ActionBasedController, XRBaseInteractor, XRBaseControllerInteractor, XRRayInteractor).
using UnityEngine.InputSystem;

namespace UnityEngine.XR.Interaction.Toolkit
{
    public class XRBaseController : MonoBehaviour
    {
        /// <summary>The last impulse sent (for the host's `show` and tests); null before the first.</summary>
        [System.NonSerialized] public (float amplitude, float duration)? LastHapticImpulse;

        public virtual bool SendHapticImpulse(float amplitude, float duration)
        {
            LastHapticImpulse = (amplitude, duration);
            return true;
        }
    }

    public class ActionBasedController : XRBaseController
    {
        public InputActionProperty activateAction = new InputActionProperty(new InputAction("Activate"));
        public InputActionProperty selectAction = new InputActionProperty(new InputAction("Select"));

        // As the real controller does for its own actions.
        void OnEnable()
        {
            activateAction.action?.Enable();
            selectAction.action?.Enable();
        }

        void OnDisable()
        {
            activateAction.action?.Disable();
            selectAction.action?.Disable();
        }
    }

    public class XRBaseInteractor : MonoBehaviour
    {
    }

    public class XRBaseControllerInteractor : XRBaseInteractor
    {
        [SerializeField] XRBaseController m_Controller;
        public XRBaseController xrController { get => m_Controller; set => m_Controller = value; }
    }

    public class XRRayInteractor : XRBaseControllerInteractor
    {
        [SerializeField] Transform m_RayOriginTransform;

        /// <summary>Where the ray starts and points (forward); this object's own transform until set.</summary>
        public Transform rayOriginTransform
        {
            get => m_RayOriginTransform != null ? m_RayOriginTransform : transform;
            set => m_RayOriginTransform = value;
        }
    }
}
