/*
 * Plain record for one measured dihedral: four atom objects, its label object and line renderer,
 * the angle as text, and its molecule index.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using PolyAndCode.UI;

namespace JALNORIO.SOLTETO
{
    public class DihedralInfo
    {
        public GameObject atomA;
        public GameObject atomB;
        public GameObject atomC;
        public GameObject atomD;
        public GameObject textObj;
        public string dihedral;
        public LineRenderer line;
        public int moleculeIndex;
    }
}
