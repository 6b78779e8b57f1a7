/*
 * Each frame, after other updates, turns this object to face the same way as the main camera found
 * at start.
 */
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class BillboardUGUI : MonoBehaviour
    {
        private Transform cam;

        void Start()
        {
            cam = Camera.main?.transform;
        }

        void LateUpdate()
        {
            if (cam != null)
            {
                transform.forward = cam.forward;
            }
        }
    }
}
