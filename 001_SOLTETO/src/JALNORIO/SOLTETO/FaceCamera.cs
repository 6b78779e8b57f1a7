/*
 * Each LateUpdate, turns the object so its forward axis runs from the camera (targetCamera, or
 * Camera.main when unset) to the object, using the camera's up vector.
 */
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class FaceCamera : MonoBehaviour
    {
        [Tooltip("留空則自動使用 Camera.main。")]
        public Camera targetCamera;

        private void LateUpdate()
        {
            Camera cam = targetCamera != null ? targetCamera : Camera.main;
            if (cam == null) return;

            Vector3 fromCamera = transform.position - cam.transform.position;
            // Skips when the object sits at the camera, where no direction exists.
            if (fromCamera.sqrMagnitude < 1e-8f) return;

            transform.rotation = Quaternion.LookRotation(fromCamera, cam.transform.up);
        }
    }
}
