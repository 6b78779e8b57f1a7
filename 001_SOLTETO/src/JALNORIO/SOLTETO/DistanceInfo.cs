/*
 * Record for one measured atom pair: label, line, distance text, bond order with a dirty flag, and
 * molecule index.
 */
using UnityEngine;
using TMPro;

namespace JALNORIO.SOLTETO
{
    public class DistanceInfo
    {
        public GameObject atomA, atomB;
        public GameObject textObj;
        public string distance;
        public float bondType;
        public LineRenderer line;
        public bool isBondTypeDirty;
        public int moleculeIndex;
    }
}
