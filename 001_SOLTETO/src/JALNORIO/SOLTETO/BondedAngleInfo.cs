/*
 * Serializable record of one bonded angle A-B-C within a molecule, as built by AngleBuilder and
 * shown by AutoAngleItemCell.
 */
using UnityEngine;
namespace JALNORIO.SOLTETO {
    [System.Serializable]
    public class BondedAngleInfo
    {
        public int moleculeIndex;

        public int atomA;
        public int atomB;//this is always middle 
        public int atomC;

        public string atomAName;
        public string atomBName;
        public string atomCName;

        public string atomAElement;
        public string atomBElement;
        public string atomCElement;

        public GameObject textObj;
        public float angle;
        public bool isSelected;

        /// <summary>
        /// Atoms C3, O7 and H9 at an angle of 104.4812 give "C3-O7-H9 : 104.48°".
        /// </summary>
        public string GetDisplayText()
        {
            return $"{atomAElement}{atomA}-{atomBElement}{atomB}-{atomCElement}{atomC} : {angle:F2}°";
        }
    }
}
