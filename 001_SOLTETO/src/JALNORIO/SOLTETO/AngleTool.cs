/*
 * Measures bond angles: picked atoms are collected in order, and on the third pick the middle one
 * becomes the vertex. A triple is rejected when the atoms sit under differently named roots or the
 * same angle is already recorded. Otherwise the angle is computed from chemical coordinates, and a
 * visual root holding two legs and an arc is parented to the molecule root. A label is then taken
 * from the text pool, and the AngleInfo is stored and sent to the panel for molecule 1 or 2. The
 * clear paths undo all of this per record: return the text to the pool, destroy the root by its
 * name, reset hover. Text only faces the camera while UpdateTextRotations is called every frame
 * from outside.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// 角度测量工具。
    /// 逻辑：依次选 3 个同一分子上的原子 → 用 AngleCalculator 按化学坐标算角度 → 
    ///       3D 世界空间里画两条从中心原子指向两端原子的 LineRenderer + 一段弧线 + "Angle = xx.xx°" 3D 文字。
    /// </summary>
    public class AngleTool : IMeasurementTool
    {
        /// <summary>
        /// Each constructor call overwrites this, so it refers to the most recently created
        /// AngleTool.
        /// </summary>
        public static AngleTool Instance { get; private set; }

        /// <summary>
        /// Holds at most three distinct atoms in pick order; index 1 becomes the vertex (atomB).
        /// </summary>
        private readonly List<GameObject> _selectedAtomsForAngle = new List<GameObject>(3);
        /// <summary>
        /// Public list; entries leave it only through ClearInternal or RemoveActiveAngleRecord.
        /// </summary>
        public readonly List<AngleInfo>   ActiveAngles            = new List<AngleInfo>();

        // 每条角度测量单独一个 "AngleVisual_i" 父节点，方便统一删除
        private readonly List<GameObject> _angleVisualRoots = new List<GameObject>();
        // Names come from a running counter: the list shrinks on removal, and a name taken from
        // its count would repeat a live root's name, which DestroyAngleVisualByName looks up.
        private int _angleVisualCounter;

        // 角度可视化参数
        private float angleLineWidth = 0.006f;
        /// <summary>
        /// 40 segments means the arc polyline has 41 points.
        /// </summary>
        private int   angleArcSegments = 40;
        private float angleArcMinRadius = 0.03f;
        /// <summary>
        /// Worked radius: legs 0.1 and 0.15 give 0.1*0.6+0.01 = 0.07; legs 0.02 and 0.05 give
        /// 0.012+0.01 = 0.022, which angleArcMinRadius lifts to 0.03.
        /// </summary>
        private float angleArcRadiusScale = 0.6f;
        private float angleArcExtraRadius = 0.01f;
        /// <summary>
        /// Legs stop this far short of the arc radius, e.g. 0.07-0.01 = 0.06, so they end just
        /// inside the arc.
        /// </summary>
        private float angleArcEndMargin = 0.01f;
        private float angleArcCameraOffset = 0.02f;

        public AngleTool()
        {
            Instance = this;
        }

        public void OnAtomPicked(GameObject picked)
        {
            // Null picks and re-picks of an already pending atom are ignored; a second click does
            // not deselect.
            if (picked == null) return;
            if (_selectedAtomsForAngle.Contains(picked)) return;

            _selectedAtomsForAngle.Add(picked);

            // The first two picks are only stored, and nothing is measured yet.
            if (_selectedAtomsForAngle.Count < 3) return;

            // 凑齐 3 个原子，拷贝后清空已选列表（token 不复位 —— 因为这个时候正在执行计算动作）
            GameObject aObj = _selectedAtomsForAngle[0];
            GameObject bObj = _selectedAtomsForAngle[1];
            GameObject cObj = _selectedAtomsForAngle[2];
            // The list is cleared before validation, so a rejected triple also empties it and the
            // next pick starts a fresh selection.
            _selectedAtomsForAngle.Clear();

            ExecuteAngleMeasure(aObj, bObj, cObj);
        }

        private void ExecuteAngleMeasure(GameObject aObj, GameObject bObj, GameObject cObj)
        {
            // "Same molecule" means the names of the transform roots match, not the root objects
            // themselves.
            string rootA = aObj.transform.root.name;
            string rootB = bObj.transform.root.name;
            string rootC = cObj.transform.root.name;
            if (rootA != rootB || rootB != rootC)
            {
                // Dropping hover on all three removes the pending highlight left by picking them.
                ResetHover(aObj); ResetHover(bObj); ResetHover(cObj);
                return;
            }
            // An angle is a duplicate when the vertex matches and the two ends match in either
            // order: A-B-C equals C-B-A, but A-C-B is a new angle.
            if (ActiveAngles.Any(x =>
                    (x.atomB == bObj) &&
                    ((x.atomA == aObj && x.atomC == cObj) || (x.atomA == cObj && x.atomC == aObj))))
            {
                ResetHover(aObj); ResetHover(bObj); ResetHover(cObj);
                return;
            }

            AtomInfo aInfo = aObj.GetComponent<AtomInfo>();
            AtomInfo bInfo = bObj.GetComponent<AtomInfo>();
            AtomInfo cInfo = cObj.GetComponent<AtomInfo>();
            if (aInfo == null || bInfo == null || cInfo == null) return;

            ToFileIndex(aInfo.AtomID);
            ToFileIndex(bInfo.AtomID);
            ToFileIndex(cInfo.AtomID);

            // The numeric angle uses local positions converted by UnityToChemical, while
            // DrawAngleVisual uses raw local positions.
            Vector3 aPos = AtomsManager.Instance.UnityToChemical(aObj.transform.localPosition);
            Vector3 bPos = AtomsManager.Instance.UnityToChemical(bObj.transform.localPosition);
            Vector3 cPos = AtomsManager.Instance.UnityToChemical(cObj.transform.localPosition);

            float angleDeg = AngleCalculator.AngleDegrees(aPos, bPos, cPos);

            // 1. 先画图形 + 记录可视化根节点名字
            DrawAngleVisual(aObj, bObj, cObj);
            // DrawAngleVisual adds its root before any early return, so the last entry is the root
            // just created; the null branch only covers an empty list.
            string visualRootName = _angleVisualRoots.Count > 0 ? _angleVisualRoots[_angleVisualRoots.Count - 1].name : null;

            // 2. 在角平分线方向生成 3D 文本
            int moleculeIndex = FileIOReader.Instance.ActiveMoleculeIndex + 1;

            Vector3 dirA = (aObj.transform.position - bObj.transform.position).normalized;
            Vector3 dirC = (cObj.transform.position - bObj.transform.position).normalized;
            // The sum of the two unit directions points along the bisector and is nearly zero at
            // about 180°, which is when the camera-forward or up fallback is used.
            Vector3 bisector = (dirA + dirC);
            if (bisector.sqrMagnitude < 1e-6f)
            {
                bisector = Camera.main != null ? Camera.main.transform.forward : Vector3.up;
            }
            bisector.Normalize();

            // This spawn position lasts only until the next UpdateTextRotations, which moves the
            // label toward the camera.
            Vector3 textPos = bObj.transform.position + bisector * 0.04f;
            GameObject textObj = SpawnMeasureText(
                $"Angle = {angleDeg:F2}°",
                textPos,
                moleculeIndex);

            // 3. 保存记录
            AngleInfo info = new AngleInfo
            {
                atomA = aObj,
                atomB = bObj,
                atomC = cObj,
                elementA = GetAtomElement(aObj),
                elementB = GetAtomElement(bObj),
                elementC = GetAtomElement(cObj),
                angle = $"{angleDeg:F2}",
                textObj = textObj,
                line = null,
                visualRootName = visualRootName,
                moleculeIndex = FileIOReader.Instance.ActiveMoleculeIndex,
            };
            ActiveAngles.Add(info);

            // 4. 汇报给数据表格
            if (moleculeIndex == 1)
                GeometryMeasurementPanelManager.Instance.AddAngleToMolecule1(info);
            else
                GeometryMeasurementPanelManager.Instance.AddAngleToMolecule2(info);
        }

        // 每帧朝向摄像机（供 GeometryMeasurementPanelManager.Update() 调用）
        public void UpdateTextRotations()
        {
            if (Camera.main == null) return;
            Transform cam = Camera.main.transform;

            for (int i = 0; i < ActiveAngles.Count; i++)
            {
                AngleInfo info = ActiveAngles[i];
                GameObject tObj = info.textObj;
                // Records whose label is missing (pool returned null) or hidden are skipped.
                if (tObj == null || !tObj.activeSelf) continue;

                // 朝向摄像机（LookAt 默认 Z+ 指向目标，TMP 文本面向 -Z，需要转 180°）
                tObj.transform.LookAt(cam);
                tObj.transform.Rotate(0f, 180f, 0f);

                // 每帧把文本放到从顶点指向摄像机的方向上，防止摄像机动了之后文字插到桩里
                if (info.atomB != null)
                {
                    // The label is placed 0.05 from the vertex toward the camera on every call,
                    // whatever position it was spawned at.
                    Vector3 apex = info.atomB.transform.position;
                    Vector3 toCam = (cam.position - apex).normalized;
                    float offset = 0.05f;
                    tObj.transform.position = apex + toCam * offset;
                }
            }
        }

        /// <summary>
        /// Uses the same either-order match as the duplicate check and removes every match; it
        /// removes only the record, leaving its text and visual root in place.
        /// </summary>
        public void RemoveActiveAngleRecord(GameObject atomA, GameObject atomB, GameObject atomC)
        {
            ActiveAngles.RemoveAll(x =>
                (x.atomB == atomB) &&
                ((x.atomA == atomA && x.atomC == atomC) || (x.atomA == atomC && x.atomC == atomA)));
        }

        public void DestroyAngleVisualByName(string rootName)
        {
            if (string.IsNullOrEmpty(rootName)) return;
            // Takes the first live root with this name; an empty or unknown name does nothing.
            int idx = _angleVisualRoots.FindIndex(go => go != null && go.name == rootName);
            if (idx == -1) return;
            GameObject root = _angleVisualRoots[idx];
            // The entry leaves the list before Destroy, so ClearInternal's later sweep finds no
            // stale entry for it.
            _angleVisualRoots.RemoveAt(idx);
            if (root != null) Object.Destroy(root);
        }

        public void CancelPendingSelection()
        {
            // Unlike ClearPendingList, this also calls ResetHover on each pending atom before
            // emptying the list.
            for (int i = 0; i < _selectedAtomsForAngle.Count; i++)
                ResetHover(_selectedAtomsForAngle[i]);
            _selectedAtomsForAngle.Clear();
        }

        public void ClearPendingList()
        {
            _selectedAtomsForAngle.Clear();
        }

        public bool IsAtomPending(GameObject go)
        {
            return _selectedAtomsForAngle.Contains(go);
        }

        public bool IsAtomMeasured(GameObject go)
        {
            // Counts an atom as measured in any role, vertex or end.
            return ActiveAngles.Any(a => a.atomA == go || a.atomB == go || a.atomC == go);
        }

        public void ClearAll()
        {
            // ClearInternal only handles roots reachable from records, so the loop below destroys
            // any roots still listed.
            ClearInternal(_ => true);
            // 全清额外把 pending 也清掉
            _selectedAtomsForAngle.Clear();
            // 保底：剩余 visual root 全删
            for (int i = 0; i < _angleVisualRoots.Count; i++)
                if (_angleVisualRoots[i] != null) Object.Destroy(_angleVisualRoots[i]);
            _angleVisualRoots.Clear();
        }

        public void ClearMolecule(int moleculeIndex)
        {
            // moleculeIndex is zero-based here, matching AngleInfo.moleculeIndex.
            ClearInternal(a => a.moleculeIndex == moleculeIndex);
        }

        public void ClearActiveMolecule()
        {
            if (FileIOReader.Instance == null) return;
            ClearMolecule(FileIOReader.Instance.ActiveMoleculeIndex);
        }

        private void ClearInternal(System.Func<AngleInfo, bool> predicate)
        {
            // Walks backward so RemoveAt does not shift unvisited entries; null records are
            // dropped whatever the predicate says.
            for (int i = ActiveAngles.Count - 1; i >= 0; i--)
            {
                AngleInfo info = ActiveAngles[i];
                if (info == null)
                {
                    ActiveAngles.RemoveAt(i);
                    continue;
                }
                if (!predicate(info)) continue;

                if (info.textObj != null)
                {
                    info.textObj.SetActive(false);
                    // Returned with the same one-based index that SpawnMeasureText used to obtain
                    // it.
                    DistanceTextPoolManager.Instance.ReturnDistanceText(info.textObj, info.moleculeIndex + 1);
                    info.textObj = null;
                }
                DestroyAngleVisualByName(info.visualRootName);
                info.visualRootName = null;
                ResetHover(info.atomA);
                ResetHover(info.atomB);
                ResetHover(info.atomC);
                ActiveAngles.RemoveAt(i);
            }

            // Unity's null comparison also catches roots destroyed elsewhere, so these stale
            // entries are pruned.
            for (int i = _angleVisualRoots.Count - 1; i >= 0; i--)
                if (_angleVisualRoots[i] == null) _angleVisualRoots.RemoveAt(i);
        }

        // ================== 可视化（两条线 + 一段弧） ==================

        private void DrawAngleVisual(GameObject aObj, GameObject bObj, GameObject cObj)
        {
            // The vertex atom's root is also the root of the other two atoms, since
            // ExecuteAngleMeasure checked this.
            Transform mainTransform = bObj.transform.root;

            // 1. 生成一个统一的父节点，方便 DestroyAngleVisualByName 一次性回收
            GameObject root = new GameObject($"AngleVisual_{++_angleVisualCounter}");
            // worldPositionStays false places the root at identity under the molecule root, so the
            // atoms' local positions can serve as line coordinates.
            root.transform.SetParent(mainTransform, false);
            _angleVisualRoots.Add(root);

            // 2. 两条腿 + 一段弧
            LineRenderer leg1 = CreateLR(root.transform, "AngleLeg_BA");
            LineRenderer leg2 = CreateLR(root.transform, "AngleLeg_BC");
            LineRenderer arc  = CreateLR(root.transform, "AngleArc");

            Vector3 posA = aObj.transform.localPosition;
            Vector3 posB = bObj.transform.localPosition;
            Vector3 posC = cObj.transform.localPosition;

            Vector3 dirBA = posA - posB;
            Vector3 dirBC = posC - posB;

            float lenBA = dirBA.magnitude;
            float lenBC = dirBC.magnitude;

            // In the degenerate case the root and its three empty renderers stay in place;
            // positionCount 0 from CreateLR means nothing is drawn.
            if (lenBA < 1e-6f || lenBC < 1e-6f)
            {
                // 退化情况：不画线和弧
                return;
            }

            Vector3 unitBA = dirBA / lenBA;
            Vector3 unitBC = dirBC / lenBC;

            // 弧半径：取较短一边的 60% 并额外留 10mm 外边距，避免直接压在顶点原子上
            float radius = Mathf.Min(lenBA, lenBC) * angleArcRadiusScale + angleArcExtraRadius;
            radius = Mathf.Max(angleArcMinRadius, radius);

            // 弧的中心点（稍微朝摄像机方向偏一点，防止被顶点原子遮挡）
            Vector3 arcCenter = Vector3.zero;
            if (Camera.main != null)
            {
                Vector3 toCameraWorld = (Camera.main.transform.position - bObj.transform.position).normalized;
                // The camera direction is converted into the molecule root's local space, so the
                // 0.02 offset is in local units.
                arcCenter = mainTransform.InverseTransformDirection(toCameraWorld) * angleArcCameraOffset;
            }
            arcCenter = posB + arcCenter;

            // 两条短腿，从弧中心指向两端原子
            leg1.positionCount = 2;
            leg1.SetPosition(0, arcCenter);
            // Both legs start at the shifted arc centre, not at the vertex atom, so they line up
            // with the arc.
            leg1.SetPosition(1, arcCenter + unitBA * (radius - angleArcEndMargin));

            leg2.positionCount = 2;
            leg2.SetPosition(0, arcCenter);
            leg2.SetPosition(1, arcCenter + unitBC * (radius - angleArcEndMargin));

            // 弧：用 Slerp 在两条方向向量之间插值，按 angleArcSegments 段折线拟合
            arc.positionCount = angleArcSegments + 1;
            for (int i = 0; i <= angleArcSegments; i++)
            {
                float t = (float)i / angleArcSegments;
                // Slerp between the two unit directions follows the shorter way round, so the arc
                // spans the measured angle.
                Vector3 dir = Vector3.Slerp(unitBA, unitBC, t);
                arc.SetPosition(i, arcCenter + dir * radius);
            }
        }

        private LineRenderer CreateLR(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);

            LineRenderer lr = go.AddComponent<LineRenderer>();
            // Local-space points follow the molecule root as it moves or rotates.
            lr.useWorldSpace = false;
            lr.positionCount = 0;
            lr.startWidth = angleLineWidth;
            lr.endWidth   = angleLineWidth;
            lr.numCapVertices = 0;

            RaycastDetector detector = RaycastDetector.Instance;
            Material lineMat = null;
            if (detector != null)
            {
                // The angle material is preferred and the dotted-line material is the fallback;
                // the material stays null when there is no RaycastDetector.
                lineMat = detector.GetAngleLineMaterial() != null
                          ? detector.GetAngleLineMaterial()
                          : detector.GetDottedLineMaterial();
            }
            lr.material = lineMat;
            return lr;
        }

        // ================== 辅助 ==================

        private GameObject SpawnMeasureText(string content, Vector3 worldPos, int moleculeIndex)
        {
            GameObject dObj = DistanceTextPoolManager.Instance.GetDistanceText(moleculeIndex);
            // A null return is stored as textObj, which UpdateTextRotations and ClearInternal both
            // skip.
            if (dObj == null) return null;

            // 沿摄像机前向轻推 15mm
            if (Camera.main != null)
            {
                worldPos += Camera.main.transform.forward * 0.015f;
            }

            dObj.transform.position = worldPos;
            dObj.SetActive(true);

            // Only the first TextMeshProUGUI found in the children receives the text.
            TextMeshProUGUI tmp = dObj.GetComponentInChildren<TextMeshProUGUI>();
            if (tmp != null) tmp.text = content;

            return dObj;
        }

        private void ResetHover(GameObject go)
        {
            if (go == null) return;
            ISelectable s = go.GetComponent<ISelectable>();
            // Calling OnHoverExit is how this class resets an atom's highlight.
            if (s != null) s.OnHoverExit();
        }

        /// <summary>
        /// Returns the ID unchanged when it is a key of atomIndexToObject in the active molecule,
        /// otherwise ID+1; e.g. 4 absent gives 5.
        /// </summary>
        private int ToFileIndex(int atomIdRuntime)
        {
            var data = FileIOReader.Instance.MoleculeDatas[FileIOReader.Instance.ActiveMoleculeIndex];
            if (data.atomIndexToObject.ContainsKey(atomIdRuntime)) return atomIdRuntime;
            return atomIdRuntime + 1;
        }

        private string GetAtomElement(GameObject atomObj)
        {
            if (atomObj == null) return "?";
            // Elements are looked up in the active molecule's data, not in data taken from the
            // atom's own root.
            MoleculeData data = FileIOReader.Instance.MoleculeDatas[FileIOReader.Instance.ActiveMoleculeIndex];
            if (data == null || data.MoleculeParsedAtomList == null) return "?";
            AtomInfo info = atomObj.GetComponent<AtomInfo>();
            if (info == null) return "?";
            int fileIndex = ToFileIndex(info.AtomID);
            // The first parsed atom with a matching index wins; "?" is returned when there is
            // none.
            Atom atom = data.MoleculeParsedAtomList.FirstOrDefault(a => a.index == fileIndex);
            return atom != null ? atom.element : "?";
        }
    }
}
