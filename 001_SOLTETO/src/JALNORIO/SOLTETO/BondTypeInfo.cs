/*
 * Serializable record of one bond between two atom indices, with their names, the bond type value
 * and a selection flag.
 */
using UnityEngine;
namespace JALNORIO.SOLTETO{
    [System.Serializable]
    public class BondTypeInfo
    {
        public int atomA;
        public int atomB;
        public string atomAName;
        public string atomBName;
        public float bondType;
        public bool isSelected;
    }
}
