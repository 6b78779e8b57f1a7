/*
 * Builds and repositions the cylinders that draw bonds between atom objects, keeping one registry
 * for each of two molecule slots, 0 and 1. CreateBonds takes a pooled bond object for each
 * parallel cylinder a bond order needs, tags it with BondMetadata, colours it, and records it with
 * its two atom transforms in the registry of FileIOReader's active molecule.
 * UpdateAllBondTransforms later re-reads those atom positions for one slot, re-aims each cylinder
 * and drops entries whose objects were destroyed. GetAtomVisualTransform caches atom transforms in
 * a per-slot dictionary that ClearAtomVisualCache empties.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public static class BondBuilder
    {
        /// <summary>
        /// Two registries, one per molecule slot, map each bond cylinder to its start and end atom
        /// transforms plus an optional label; an index other than 0 or 1 throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static readonly Dictionary<GameObject, (Transform, Transform, TMPro.TextMeshProUGUI label)>[] _bondTransformsCylinders = { new(), new() };

        /// <summary>
        /// Returns the stored dictionary itself, so callers such as BondGrouper see later additions
        /// and removals.
        /// </summary>
        public static Dictionary<GameObject, (Transform, Transform, TMPro.TextMeshProUGUI label)> GetBondTransforms(int moleculeIndex)
        {
            return _bondTransformsCylinders[moleculeIndex];
        }

        // 取得分子的平面法向量：以第一個原子為原點，取與第一個有效方向最不共線者做外積，若退化則回傳 zero。
        // 用來判定自動配置的 bond 側面。
        private static Vector3 EstimateMoleculePlaneNormal(Transform atomGroup)
        {
            if (atomGroup == null || atomGroup.childCount < 3)
                return Vector3.zero;

            int count = atomGroup.childCount;
            Vector3 origin = atomGroup.GetChild(0).localPosition;
            Vector3 v1 = Vector3.zero;
            for (int i = 1; i < count; i++)
            {
                Vector3 candidate = atomGroup.GetChild(i).localPosition - origin;
                // A sqrMagnitude threshold of 1e-4 means atoms closer than 0.01 units to the first
                // atom are skipped as coincident.
                if (candidate.sqrMagnitude > 1e-4f) { v1 = candidate.normalized; break; }
            }
            if (v1 == Vector3.zero) return Vector3.zero;

            Vector3 kept = Vector3.zero;
            float keptMag = 0f;
            // Keeps the candidate that is furthest from collinear with v1, because the cross
            // product of two unit vectors has a length equal to the sine of their angle.
            for (int i = 1; i < count; i++)
            {
                Vector3 candidate = atomGroup.GetChild(i).localPosition - origin;
                if (candidate.sqrMagnitude < 1e-4f) continue;
                Vector3 cross = Vector3.Cross(v1, candidate.normalized);
                float mag = cross.magnitude;
                if (mag > keptMag) { keptMag = mag; kept = cross; }
            }

            // A best sine below 0.05, about 2.9 degrees, means all atoms lie nearly on one line,
            // so no plane is defined.
            if (keptMag < 0.05f) return Vector3.zero;
            return kept.normalized;
        }

        // 將參考方向投影到垂直於軸的平面並正規化；若退化則改用 up 或 right 與軸的外積
        private static Vector3 OrthonormalizeSide(Vector3 referenceSide, Vector3 axis)
        {
            Vector3 side = Vector3.ProjectOnPlane(referenceSide, axis);
            // This happens when the reference points along the axis; the up fallback also fails
            // when the axis is vertical, which is why right is tried second.
            if (side.sqrMagnitude < 1e-4f)
            {
                side = Vector3.Cross(axis, Vector3.up);
                if (side.sqrMagnitude < 1e-4f)
                    side = Vector3.Cross(axis, Vector3.right);
            }
            return side.normalized;
        }

        /// <summary>
        /// Per-slot caches of each atom's visual transform, chosen in GetAtomVisualTransform by
        /// FileIOReader's active molecule index.
        /// </summary>
        private static readonly Dictionary<GameObject, Transform> _atomVisualCache_1 = new Dictionary<GameObject, Transform>();
        private static readonly Dictionary<GameObject, Transform> _atomVisualCache_2 = new Dictionary<GameObject, Transform>();
        /// <summary>
        /// Adds one to three cylinders for a bond between start and end, given in parentTransform's
        /// local space, and returns them; each is also appended to targetBondList. startAtom's
        /// parent is treated as the molecule's atom group.
        /// </summary>
        public static List<GameObject> CreateBonds(Vector3 start, Vector3 end, float bondOrder, GameObject startAtom, GameObject endAtom, Transform parentTransform, List<GameObject> targetBondList, float scale)
        {
            List<GameObject> createdBonds = new List<GameObject>();
            Vector3 dir = (end - start).normalized;
            Transform atomGroup = startAtom.transform.parent;
            Vector3 moleculeCenter = Vector3.zero;

            // The molecule center is the mean local position of every sibling of startAtom; it is
            // used only as the fallback side hint.
            if (atomGroup != null && atomGroup.childCount > 0)
            {
                for (int i = 0; i < atomGroup.childCount; i++)
                    moleculeCenter += atomGroup.GetChild(i).localPosition;
                moleculeCenter /= atomGroup.childCount;
            }

            // 計算鍵側面方向：
            // 優先使用分子平面的法向量；
            // 若無可用平面（原子 <3 或退化），則退回「原子中心到分子中心投影到垂直 bond 的平面」。
            Vector3 bondCenter = (start + end) * 0.5f;
            Vector3 sideHint = moleculeCenter - bondCenter;
            Vector3 moleculePlaneNormal = EstimateMoleculePlaneNormal(atomGroup);

            Vector3 defaultSideDir;
            if (moleculePlaneNormal != Vector3.zero)
            {
                // Crossing the bond with the plane normal gives a direction inside the molecule
                // plane and perpendicular to the bond, so double and triple cylinders lie flat in
                // that plane.
                defaultSideDir = OrthonormalizeSide(Vector3.Cross(dir, moleculePlaneNormal), dir);
            }
            else
            {
                defaultSideDir = OrthonormalizeSide(sideHint, dir);
            }
            float offsetDist = 0.15f * scale;

            // 依照鍵級（bond order）生成對應數量的圓柱體
            int numCylinders = bondOrder >= 3f ? 3 :
                               (bondOrder >= 2f || Mathf.Approximately(bondOrder, 1.5f)) ? 2 :
                               1;

            for (int i = 0; i < numCylinders; i++)
            {
                // Bond objects come from a pool and may still carry components, disabled renderers
                // or children from an earlier use, which the steps below reset.
                GameObject bond = BondPoolManager.Instance.GetBond();
                bond.transform.SetParent(parentTransform, false);
                bond.name = $"Bond";

                // 綁定 BondMetadata 記錄鍵的原子、鍵級與側面方向
                BondMetadata bm = bond.GetComponent<BondMetadata>();
                if (bm == null) bm = bond.AddComponent<BondMetadata>();
                bm.startAtomInfo = startAtom.GetComponent<AtomInfo>();
                bm.endAtomInfo = endAtom.GetComponent<AtomInfo>();
                bm.bondOrder = bondOrder;
                bm.indexInGroup = i;
                // The side direction is stored so UpdateAllBondTransforms can fall back to it when
                // the view gives none.
                bm.sideDir = defaultSideDir;
                bm.hasSideDir = true;
                // The ray tells a bond from an atom by this ISelectable (RaycastDetector.TrySelectAtom).
                if (bond.GetComponent<BondSelectable>() == null) bond.AddComponent<BondSelectable>();

                float offsetMultiplier = 0f;
                // With scale 1, offsetDist is 0.15. A double bond then sits at -0.075 and +0.075
                // along the side direction, and a triple bond at 0, +0.15 and -0.15.
                if (numCylinders == 2) offsetMultiplier = (i == 0) ? -offsetDist * 0.5f : offsetDist * 0.5f;
                else if (numCylinders == 3) { if (i == 0) offsetMultiplier = 0f; else if (i == 1) offsetMultiplier = offsetDist; else if (i == 2) offsetMultiplier = -offsetDist; }

                Vector3 dynamicOffset = defaultSideDir * offsetMultiplier;
                Vector3 s = start + dynamicOffset;
                Vector3 e = end + dynamicOffset;
                Vector3 bCenter = (s + e) / 2f;
                float bondLength = Vector3.Distance(s, e);
                Vector3 bDir = (e - s).normalized;

                bond.transform.localPosition = bCenter;
                bond.transform.localRotation = Quaternion.FromToRotation(Vector3.up, bDir);
                // The Y scale is half the bond length, so a mesh two units tall along its local up
                // axis spans exactly from s to e; X and Z fix the thickness at 0.12.
                bond.transform.localScale = new Vector3(0.12f, bondLength / 2f, 0.12f);

                // 設置自訂的分色材質（保留原先的分色視覺）
                Material bondMaterial = null;
                Renderer bondRend = bond.GetComponent<Renderer>();
                if (bondRend != null)
                {
                    // Each cylinder gets its own material, with _ColorA and _ColorB taken from the
                    // start and end atom colours. With no Renderer, bondMaterial stays null and
                    // the dashes get no material.
                    bondMaterial = new Material(Shader.Find("Custom/SplitColorBond"));
                    bondMaterial.SetColor("_ColorA", startAtom.GetComponent<Renderer>().material.color);
                    bondMaterial.SetColor("_ColorB", endAtom.GetComponent<Renderer>().material.color);
                }

                // 1. 清除池子中殘留的虛線子物件或 Label
                for (int c = bond.transform.childCount - 1; c >= 0; c--)
                {
                    Transform child = bond.transform.GetChild(c);
                    if (child.name == "DashSegment" || child.GetComponentInChildren<TMPro.TextMeshProUGUI>() != null)
                    {
                        UnityEngine.Object.Destroy(child.gameObject);
                    }
                }

                // 2. 1.5鍵：使用虛線視覺效果
                bool is15 = Mathf.Approximately(bondOrder, 1.5f);
                // For a 1.5 bond only the second cylinder is dashed; the first stays solid.
                if (is15 && i == 1)
                {
                    if (bondRend != null) bondRend.enabled = false;

                    int dashNum = 5;
                    // Five dashes and four gaps split the local span -1..1 into nine equal slots,
                    // so dashStride is 2/9, about 0.222. Dash d is centred on slot 2d, so d = 0
                    // sits at about -0.889 and d = 4 at about 0.889.
                    float dashStride = 2f / (dashNum * 2 - 1);
                    for (int d = 0; d < dashNum; d++)
                    {
                        GameObject dash = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        dash.name = "DashSegment";
                        dash.transform.SetParent(bond.transform, false);
                        // Dashes keep no collider of their own.
                        UnityEngine.Object.Destroy(dash.GetComponent<Collider>());

                        float posY = -1f + d * 2 * dashStride + dashStride / 2f;
                        dash.transform.localPosition = new Vector3(0f, posY, 0f);
                        // A Y scale of dashStride/2 makes each dash one slot long on the two-unit
                        // cylinder primitive; 0.8 narrows it relative to the parent.
                        dash.transform.localScale = new Vector3(0.8f, dashStride / 2f, 0.8f);
                        dash.transform.localRotation = Quaternion.identity;

                        Renderer dRend = dash.GetComponent<Renderer>();
                        if (dRend != null && bondMaterial != null)
                        {
                            dRend.material = bondMaterial;
                        }
                    }
                }
                else
                {
                    if (bondRend != null)
                    {
                        // Re-enables a renderer that a previous dashed use of this pooled object
                        // may have switched off.
                        bondRend.enabled = true;
                        bondRend.material = bondMaterial;
                    }
                }

                // 取得原子視覺根節點
                Transform startVisual = GetAtomVisualTransform(startAtom);
                Transform endVisual = GetAtomVisualTransform(endAtom);
                // The registry slot comes from FileIOReader's active molecule, not from a
                // parameter; UpdateAllBondTransforms and BondGrouper read these entries later.
                _bondTransformsCylinders[FileIOReader.Instance.ActiveMoleculeIndex][bond] = (startVisual, endVisual, null); // 不存 label
                targetBondList.Add(bond);
                createdBonds.Add(bond);
            }
            return createdBonds;
        }

        /// <summary>
        /// Re-aims every registered cylinder of one molecule slot from its atoms' current local
        /// positions; scale1 applies to slot 0 and scale2 to any other slot.
        /// </summary>
        public static void UpdateAllBondTransforms(int switchMoleculeIndex, float scale1, float scale2)
        {
            var bondTransforms = _bondTransformsCylinders[switchMoleculeIndex];
            float currentScale = switchMoleculeIndex == 0 ? scale1 : scale2;
            List<GameObject> deadReferences = new List<GameObject>(); // 用來裝載被刪除或已經失效的鍵引用

            foreach (var kvp in bondTransforms)
            {
                var cylinder = kvp.Key;
                var (visual1, visual2, numberLabel) = kvp.Value;

                // 1. 防呆檢查1：如果 圓柱體 本身已經被銷毀 (例如新建檔案時)
                // 2. 防呆檢查2：如果原子的視覺根節點失效
                if (cylinder == null || visual1 == null || visual2 == null)
                {
                    deadReferences.Add(cylinder); // 丟進名單等下清空字典
                    continue;
                }

                // 只有當三個物件都存活時，才進行幾何更新邏輯
                Vector3 start = visual1.localPosition;
                Vector3 end = visual2.localPosition;

                Vector3 bondCenter = (start + end) / 2f;
                Vector3 bondDir = (end - start).normalized;
                float bondLength = Vector3.Distance(start, end);

                int indexInGroup = 0;
                float bondOrder = 1f;
                // Without metadata, the cylinder is treated as a single centred bond.
                BondMetadata bm = cylinder.GetComponent<BondMetadata>();
                if (bm != null)
                {
                    indexInGroup = bm.indexInGroup;
                    bondOrder = bm.bondOrder;
                }

                // 依照鍵級（bond order）計算對應數量的圓柱體
                int numCylinders = bondOrder >= 3f ? 3 :
                                   (bondOrder >= 2f || Mathf.Approximately(bondOrder, 1.5f)) ? 2 :
                                   1;

                // 調整側面方向：使其與視線正交
                Vector3 sideDir;
                Camera cam = Camera.main;
                Transform atomGroup = cylinder.transform.parent;
                // The camera position is moved into the cylinder parent's space so it can be
                // compared with the local bond center.
                if (cam != null && atomGroup != null)
                {
                    Vector3 camLocalPos = atomGroup.InverseTransformPoint(cam.transform.position);
                    Vector3 viewDir = (bondCenter - camLocalPos).normalized;
                    // A side direction perpendicular to both the bond and the line of sight
                    // spreads parallel cylinders across the screen; for example, a bond along x
                    // seen along z gives a side along y. Looking straight down the bond makes the
                    // cross product near zero, so the stored or up direction is used instead.
                    sideDir = Vector3.Cross(bondDir, viewDir);
                    if (sideDir.sqrMagnitude < 1e-4f)
                    {
                        if (bm != null && bm.hasSideDir)
                            sideDir = OrthonormalizeSide(bm.sideDir, bondDir);
                        else
                            sideDir = OrthonormalizeSide(Vector3.up, bondDir);
                    }
                    else
                    {
                        sideDir.Normalize();
                    }
                }
                else
                {
                    if (bm != null && bm.hasSideDir)
                        sideDir = OrthonormalizeSide(bm.sideDir, bondDir);
                    else
                        sideDir = OrthonormalizeSide(Vector3.up, bondDir);
                }

                // Offsets repeat CreateBonds' layout but use the camera-facing side; dash children
                // move with their cylinder.
                float offsetDist = 0.15f * currentScale;
                float offsetMultiplier = 0f;

                if (numCylinders == 2) offsetMultiplier = (indexInGroup == 0) ? -offsetDist * 0.5f : (offsetDist * 0.5f);
                else if (numCylinders == 3) { if (indexInGroup == 0) offsetMultiplier = 0f; else if (indexInGroup == 1) offsetMultiplier = offsetDist; else if (indexInGroup == 2) offsetMultiplier = -offsetDist; }

                Vector3 dynamicOffset = sideDir * offsetMultiplier;

                cylinder.transform.localPosition = bondCenter + dynamicOffset;
                cylinder.transform.localRotation = Quaternion.FromToRotation(Vector3.up, bondDir);
                cylinder.transform.localScale = new Vector3(0.12f, bondLength / 2f, 0.12f);

                // Labels are placed with the same offset as their cylinder; CreateBonds stores
                // none.
                if (numberLabel != null)
                    numberLabel.transform.localPosition = (bondCenter + dynamicOffset);
            }

            // 4. 用「先收集」的方式來刪除，解決遍歷中修改集合的錯誤
            foreach (var deadCylinder in deadReferences)
            {
                bondTransforms.Remove(deadCylinder);
            }
        }

        /// <summary>
        /// Returns the atom's own transform, cached under the active molecule slot; any index other
        /// than 0 uses the second cache.
        /// </summary>
        public static Transform GetAtomVisualTransform(GameObject atom)
        {
            Dictionary<GameObject, Transform> _atomVisualCache = (FileIOReader.Instance.ActiveMoleculeIndex == 0) ? _atomVisualCache_1 : _atomVisualCache_2;

            // 以 GameObject 為 key
            if (_atomVisualCache.TryGetValue(atom, out var cached))
                return cached;

            Transform result = atom.transform;
            _atomVisualCache[atom] = result;

            return result;
        }

        public static void ClearAtomVisualCache(int switchMoleculeIndex)
        {
            // Indexes other than 0 and 1 leave both caches untouched.
            switch (switchMoleculeIndex)
            {
                case 0:
                    _atomVisualCache_1.Clear();
                    break;
                case 1:
                    _atomVisualCache_2.Clear();
                    break;
            }
        }
    }
}
