// Stand-in for the ColliderVisualizer asset (draws a collider's shape): data only.
using UnityEngine;

namespace ColliderVisualizer
{
    public class ColliderVisualizer : MonoBehaviour
    {
        public bool NeedDrawSolid;
        public bool NeedDrawWire;
    }
}
