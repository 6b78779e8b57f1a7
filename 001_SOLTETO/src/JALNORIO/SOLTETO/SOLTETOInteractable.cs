using UnityEngine.XR.Interaction.Toolkit;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Grab interactable of one molecule; InteractableStateManager finds these under
    /// AtomsManager.parent in molecule order and enables only the ones that may be grabbed.
    /// </summary>
    public class SOLTETOInteractable : XRGrabInteractable
    {
    }
}
