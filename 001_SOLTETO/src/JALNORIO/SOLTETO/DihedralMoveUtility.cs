using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using PolyAndCode.UI;

namespace JALNORIO.SOLTETO
{
    public static class DihedralMoveUtility
    {
        /// <summary>
        /// 以 4 原子二面角為基準，將 B-C 鍵 C 端那一側整體繞鍵軸轉到 targetAngle。
        /// </summary>
        public static bool TryApplyDihedralChange(
            MoleculeData data,
            int atomA,
            int atomB,
            int atomC,
            int atomD,
            float targetAngle)
        {
            if (data == null || data.atomIndexToObject == null) return false;

            if (!data.atomIndexToObject.TryGetValue(atomA, out GameObject objA)) return false;
            if (!data.atomIndexToObject.TryGetValue(atomB, out GameObject objB)) return false;
            if (!data.atomIndexToObject.TryGetValue(atomC, out GameObject objC)) return false;
            if (!data.atomIndexToObject.TryGetValue(atomD, out GameObject objD)) return false;

            if (objA == null || objB == null || objC == null || objD == null) return false;

            // Works in local positions, so the rotation is in the molecule's own frame.
            Vector3 posA = objA.transform.localPosition;
            Vector3 posB = objB.transform.localPosition;
            Vector3 posC = objC.transform.localPosition;
            Vector3 posD = objD.transform.localPosition;

            // Measured on chemical axes, as the dihedral list and tool measure it: the y-z swap
            // mirrors the scene and flips the sign, and the rotation below is meant for that sign.
            AtomsManager atoms = AtomsManager.Instance;
            float currentAngle = DihedralAngleCalculator.DihedralDegrees(
                atoms.UnityToChemical(posA), atoms.UnityToChemical(posB), atoms.UnityToChemical(posC), atoms.UnityToChemical(posD));
            // Not wrapped into ±180, e.g. current 170 to target -170 rotates by -340, landing at
            // the same angle as +20.
            float deltaAngle = targetAngle - currentAngle;

            if (Mathf.Abs(deltaAngle) < 0.0001f) return true;

            // 轉軸：B-C 鍵向量
            Vector3 axis = (posC - posB).normalized;
            if (axis.sqrMagnitude < 1e-6f) return false;

            // The rotated side is every atom reachable from C without crossing the B-C bond; if
            // the bond sits in a ring that side includes B and A too, and the change is refused.
            Dictionary<int, List<int>> adjacency = AngleMoveUtility.BuildAdjacency(data);

            // 這裡選「C 端那一側整體」一起轉。
            HashSet<int> atomGroup = AngleMoveUtility.GetConnectedComponentWithoutEdge(
                adjacency,
                atomC,
                atomB,
                atomC);

            if (atomGroup == null || atomGroup.Count == 0) return false;
            if (atomGroup.Contains(atomB) || atomGroup.Contains(atomA)) return false;

            // Rotating about the B-C axis moves D while A stays, which changes the dihedral by
            // deltaAngle.
            Quaternion rotation = Quaternion.AngleAxis(deltaAngle, axis);

            ApplyRotationToGroup(data, atomGroup, atomC, rotation);

            return true;
        }

        private static void ApplyRotationToGroup(
            MoleculeData data,
            HashSet<int> atomGroup,
            int pivotAtomIndex,
            Quaternion rotation)
        {
            if (atomGroup == null || atomGroup.Count == 0) return;

            RotateAtomGroupAroundPivot(data, atomGroup, pivotAtomIndex, rotation);
        }

        private static void RotateAtomGroupAroundPivot(
            MoleculeData data,
            HashSet<int> atomGroup,
            int pivotAtomIndex,
            Quaternion rotation)
        {
            if (!data.atomIndexToObject.TryGetValue(pivotAtomIndex, out GameObject pivotObj) || pivotObj == null)
                return;

            // C lies on the axis, so it stays in place and the bond length B-C is kept.
            Vector3 pivot = pivotObj.transform.localPosition;

            foreach (int atomIndex in atomGroup)
            {
                if (!data.atomIndexToObject.TryGetValue(atomIndex, out GameObject atomObj) || atomObj == null)
                    continue;

                Vector3 localPos = atomObj.transform.localPosition;
                Vector3 relative = localPos - pivot;
                Vector3 rotated = rotation * relative;
                atomObj.transform.localPosition = pivot + rotated;
            }
        }
    }
}
