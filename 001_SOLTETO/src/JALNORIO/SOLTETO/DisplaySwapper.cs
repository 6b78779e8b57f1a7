using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public static class MultiDisplayInput
    {
        /// <summary>
        /// Finds the camera that renders the display under the mouse. screenPos is in that
        /// display's own pixels. Returns false when no camera targets that display.
        /// </summary>
        public static bool TryGetActiveCameraAndPosition(
            Camera[] cameras, 
            out Camera activeCamera, 
            out Vector2 screenPos)
        {
            activeCamera = null;
            screenPos = Vector2.zero;

            Vector3 globalMouse = Input.mousePosition;
            // it is tricky
            // Debug: Mouse position should be inside mainDisplay.
            // RelativeMouseAt: It read from the operating window, and return the mousse 
            // position inside this dispaly and the index of this display.
            // x, y = place in the display, i = the display index.

            Vector3 relative = Display.RelativeMouseAt(globalMouse);
            int targetDisplayIndex;

            if (relative == Vector3.zero) // mouse is not actvie (in this operating window).
            {
                targetDisplayIndex = 0;// main display index
                // The fallback treats the global mouse position as coordinates on display 0.
                screenPos = globalMouse;
            }
            else // mouse is actvie
            {
                // z carries the display index as a float.
                targetDisplayIndex = (int)relative.z;
                screenPos = new Vector2(relative.x, relative.y);
            }
            //Display index start from 0 ~ display.Lenth
            foreach (Camera cam in cameras)
            {
                // When several cameras target the same display, the first one in the array wins.
                if (cam != null && cam.targetDisplay == targetDisplayIndex)
                {
                    activeCamera = cam;
                    return true;
                }
            }

            return false;
        }
    }

    public class DisplaySwapper : MonoBehaviour
    {
        public static DisplaySwapper Instance { get; private set; }

        [SerializeField] 
        Camera _cameraA;
        [SerializeField] 
        Camera _cameraB;

        private void Awake()
        {
            // There is no duplicate check here: the last DisplaySwapper to wake becomes Instance.
            Instance = this;
        }

        public void SwapDisplays() // only for debugging.
        {
            // Both cameras must be assigned; their target displays are exchanged.
            int tempA = _cameraA.targetDisplay;
            _cameraA.targetDisplay = _cameraB.targetDisplay;
            _cameraB.targetDisplay = tempA;
        }

    }
}
