/*
 * Holds one measured angle between three atom GameObjects, with its label, its line and the angle
 * as text; C, O, H with "104.50" display as "C-O-H : 104.50°".
 */
using UnityEngine;
namespace JALNORIO.SOLTETO
{
    public class AngleInfo
    {
        public GameObject atomA;
        public GameObject atomB;
        public GameObject atomC;
        public string elementA;
        public string elementB;
        public string elementC;
        public GameObject textObj;
        public string angle;
        public LineRenderer line;
        public string visualRootName;
        public int moleculeIndex;
        public string GetDisplayText()
        {
            return elementA + "-" + elementB + "-" + elementC + " : " + angle + "°";
        }
    }
}
