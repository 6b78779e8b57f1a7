/*
 * Keeps the left and right XR controller references in one scene-wide instance and sends haptic
 * impulses to them by side. A missing controller is ignored, and a refused impulse only logs a
 * warning.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

namespace JALNORIO.SOLTETO
{
    public class VRControllerHaptic: MonoBehaviour
    {
        public static VRControllerHaptic Instance { get; private set; }
        public ActionBasedController leftController;
        public ActionBasedController rightController;

        private void Awake()
        {
            // A second instance destroys its own object. Unlike the other singletons here, this
            // one is not kept across scene loads.
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

        }

        public void HapticPulseLeft(float amplitude, float duration)
        {
            SendHaptic(leftController, amplitude, duration);
        }

        public void HapticPulseRight(float amplitude, float duration)
        {
            SendHaptic(rightController, amplitude, duration);
        }

        private void SendHaptic(ActionBasedController controller, float amplitude, float duration)
        {
            if (controller == null) return;

            bool success = controller.SendHapticImpulse(amplitude, duration);
            if (!success)
            {
                Debug.LogWarning("[VRControllerHaptic] " + controller.name + " 震動失敗，可能未連接或不支援");
            }
        }
    }
}
