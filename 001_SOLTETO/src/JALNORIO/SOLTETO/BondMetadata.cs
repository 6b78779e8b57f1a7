/*
 * Holds per-bond-object data: the two atoms the bond joins, its bond order, its index within its
 * group, and an optional side direction.
 */
using JALNORIO.SOLTETO;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class BondMetadata : MonoBehaviour
    {
        // 鍵綁定到兩端原子。
        public AtomInfo startAtomInfo;
        public AtomInfo endAtomInfo;

        /// <summary>
        /// Computed from the atoms' world positions on every access, so it tracks the atoms as they
        /// move.
        /// </summary>
        public float CurrentDistance =>
            Vector3.Distance(startAtomInfo.transform.position, endAtomInfo.transform.position);

        public float bondOrder; // 鍵級（鍵型）：1 / 1.5 / 2 / 3
        public int indexInGroup;
        public Vector3 sideDir = Vector3.zero;
        public bool hasSideDir;
    }
}
