// Stand-in for XR Interaction Toolkit interactables (XRBaseInteractable, XRGrabInteractable, XRBaseGrabTransformer): data only.
using System.Collections.Generic;

namespace UnityEngine.XR.Interaction.Toolkit
{
    public class XRBaseInteractable : MonoBehaviour
    {
        [SerializeField] List<Collider> m_Colliders = new List<Collider>();
        public List<Collider> colliders => m_Colliders;
    }

    public class XRGrabInteractable : XRBaseInteractable
    {
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Transformers
{
    public class XRBaseGrabTransformer : MonoBehaviour
    {
    }
}

// The 3.x namespace, only imported by the project; a namespace is visible to it only if it holds a type.
namespace UnityEngine.XR.Interaction.Toolkit.Interactables
{
    internal static class NamespaceMarker
    {
    }
}
