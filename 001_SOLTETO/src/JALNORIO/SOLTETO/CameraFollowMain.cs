/*
 * Each frame, after all Update calls, copies the source camera's world position and rotation onto
 * this object.
 */
using UnityEngine;

namespace JALNORIO.SOLTETO {
    public class CameraFollowMain : MonoBehaviour
    {
        public Transform sourceCamera;

        private void LateUpdate()
        {
            // With no source assigned, the object keeps its last pose.
            if (sourceCamera == null)
            {
                return;
            }

            transform.position = sourceCamera.position;
            transform.rotation = sourceCamera.rotation;
        }
        
    }
}
