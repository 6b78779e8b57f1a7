/*
 * On a UI click from an XR controller, sends a short haptic pulse (amplitude 0.5, 0.1 s) to
 * whichever of the two controllers registered on VRControllerHaptic made the click. Clicks from
 * any other controller, or from mouse or touch, do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.UI;

namespace JALNORIO.SOLTETO 
{
    public class UIHapticResponder : MonoBehaviour, IPointerClickHandler
    {
        public void OnPointerClick(PointerEventData eventData)
        {
            // 只在 VR 模式下回應震動
            if (eventData is TrackedDeviceEventData trackedEventData &&
                trackedEventData.interactor is XRBaseControllerInteractor interactor)
            {
                var controller = interactor.xrController;

                if (controller != null)
                {
                    // The controller is matched by reference against the singleton's left and
                    // right fields.
                    if (controller == VRControllerHaptic.Instance.leftController)
                    {
                        VRControllerHaptic.Instance.HapticPulseLeft(0.5f, 0.1f);
                    }
                    else if (controller == VRControllerHaptic.Instance.rightController)
                    {
                        VRControllerHaptic.Instance.HapticPulseRight(0.5f, 0.1f);
                    }
                }
            }
        }
    }
}
