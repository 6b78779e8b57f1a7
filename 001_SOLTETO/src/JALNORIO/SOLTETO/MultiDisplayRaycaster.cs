/*
 * On each left click, finds which display the cursor is over, picks that display's camera, casts a
 * physics ray through the cursor position and logs the name of any collider hit.
 */
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class MultiDisplayRaycaster : MonoBehaviour
    {
        [SerializeField] private Camera _cameraDisplay1; // Display 1 的 Camera
        [SerializeField] private Camera _cameraDisplay2; // Display 2 的 Camera

        void Update()
        {
            if (!Input.GetMouseButtonDown(0)) return;

            // 🔑 RelativeMouseAt 會回傳相對位置與其所屬的 display 編號
            Vector3 relative = Display.RelativeMouseAt(Input.mousePosition);
            int screenIndex = (int)relative.z;   // z = display 編號 (0, 1, 2...)

            // Only display index 1 uses the second camera; index 0 and any other index fall back
            // to the first camera.
            Camera activeCam = screenIndex == 1 ? _cameraDisplay2 : _cameraDisplay1;
            Vector2 screenPos = new Vector2(relative.x, relative.y);

            Ray ray = activeCam.ScreenPointToRay(screenPos);
            if (Physics.Raycast(ray, out RaycastHit hit))
                Debug.Log($"Display {screenIndex} 上點到了 {hit.collider.name}");
        }
    }
}
