// Stand-in for XR Interaction Toolkit controllers and interactors (XRBaseController, ActionBasedController, XRBaseInteractor, XRBaseControllerInteractor, XRRayInteractor).
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine.XR.Interaction.Toolkit
{
    public class XRBaseController : MonoBehaviour
    {
        /// <summary>Every impulse sent, in order (for the host and tests).</summary>
        [System.NonSerialized] public readonly List<(float amplitude, float duration)> HapticImpulses = new List<(float, float)>();

        public virtual bool SendHapticImpulse(float amplitude, float duration)
        {
            HapticImpulses.Add((amplitude, duration));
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
