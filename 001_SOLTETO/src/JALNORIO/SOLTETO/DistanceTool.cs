/*
 * Collects picked atoms two at a time and, for each accepted pair, measures the distance between
 * them, draws a pooled dotted line and a pooled distance label, looks up a bond type and stores
 * the result as a DistanceInfo. OnAtomPicked buffers picks in a pending list and passes each
 * completed pair to ExecuteDistanceMeasure. That method also asks FileIOReader to show and log
 * per-pair data, then reports the record to the molecule 1 or molecule 2 panel. Records stay in
 * ActiveDistances until ClearInternal or RemoveActiveDistanceRecord drops them.
 * UpdateTextRotations re-aims and repositions every active label each time it is called.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// 距離工具：累積模式。
    /// 每次選到一個原子就累積，選滿 2 個才結算 pair。
    /// 與 FileIOReader / DistanceGraph / GeometryMeasurementPanelManager 完全接續。
    /// </summary>
    public class DistanceTool : IMeasurementTool
    {
        // 正在選取中、尚未湊滿一對的原子暫存清單
        private readonly List<GameObject> _selectedAtoms = new List<GameObject>();

        // 已完成的距離量測紀錄
        public readonly List<DistanceInfo> ActiveDistances = new List<DistanceInfo>();

        /// <summary>
        /// A pick that is already pending is ignored, so one atom clicked twice cannot pair with
        /// itself here. The list is cleared before measuring, so the next pick always starts a new
        /// pair, even when the measurement is then rejected.
        /// </summary>
        public void OnAtomPicked(GameObject picked)
        {
            if (_selectedAtoms.Contains(picked)) return;

            _selectedAtoms.Add(picked);

            // 只有湊滿兩個才觸發距離計算
            if (_selectedAtoms.Count < 2) return;

            // Pair order follows pick order: the first pick becomes atomA.
            GameObject atomA = _selectedAtoms[0];
            GameObject atomB = _selectedAtoms[1];
            _selectedAtoms.Clear();

            ExecuteDistanceMeasure(atomA, atomB);
        }

        /// <summary>
        /// Unlike ClearPendingList, this also drops the hover highlight on each pending atom before
        /// forgetting it.
        /// </summary>
        public void CancelPendingSelection()
        {
            foreach (var go in _selectedAtoms)
                ResetHover(go);
            _selectedAtoms.Clear();
        }

        #region 狀態查詢（New）
        public void ClearPendingList()
        {
            _selectedAtoms.Clear();
        }

        public bool IsAtomPending(GameObject go)
        {
            return _selectedAtoms.Contains(go);
        }

        /// <summary>
        /// True when the atom is either end of any stored record, whichever molecule that record
        /// belongs to.
        /// </summary>
        public bool IsAtomMeasured(GameObject go)
        {
            return ActiveDistances.Any(d => d.atomA == go || d.atomB == go);
        }
        #endregion

        #region 清除（供按鈕呼叫）
        public void ClearAll()
        {
            ClearInternal(_ => true);
            _selectedAtoms.Clear(); // 全清時連 pending 一起
        }

        /// <summary>
        /// Only records whose moleculeIndex matches are removed; pending picks are kept.
        /// </summary>
        public void ClearMolecule(int moleculeIndex)
        {
            ClearInternal(d => d.moleculeIndex == moleculeIndex);
        }

        /// <summary>
        /// Does nothing until a FileIOReader instance exists.
        /// </summary>
        public void ClearActiveMolecule()
        {
            if (FileIOReader.Instance == null) return;
            ClearMolecule(FileIOReader.Instance.ActiveMoleculeIndex);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt(i) never shifts an entry that has not been visited yet.
        /// Null entries are dropped whatever the predicate says.
        /// </summary>
        private void ClearInternal(System.Func<DistanceInfo, bool> predicate)
        {
            for (int i = ActiveDistances.Count - 1; i >= 0; i--)
            {
                var d = ActiveDistances[i];
                if (d == null)
                {
                    ActiveDistances.RemoveAt(i);
                    continue;
                }
                if (!predicate(d)) continue;

                if (d.textObj != null)
                {
                    d.textObj.SetActive(false);
                    // The pool is keyed by the one-based molecule number (moleculeIndex 0 gives
                    // 1), the same numbering GetDistanceText receives from molNo.
                    DistanceTextPoolManager.Instance.ReturnDistanceText(d.textObj, d.moleculeIndex+1);
                    d.textObj = null;
                }
                if (d.line != null)
                {
                    d.line.positionCount = 0;
                    d.line.gameObject.SetActive(false);
                    d.line = null;
                }
                // Both atoms lose their hover highlight once their measurement is gone.
                ResetHover(d.atomA);
                ResetHover(d.atomB);
                ActiveDistances.RemoveAt(i);
            }
        }
        #endregion

        #region 執行量測

        /// <summary>
        /// Rejections are checked in order: the same object twice, different scene roots (treated
        /// as different molecules), and a pair already measured in either order. Each of these
        /// resets both atoms' hover and adds nothing. A missing AtomInfo also adds nothing.
        /// </summary>
        private void ExecuteDistanceMeasure(GameObject atomA, GameObject atomB)
        {
            if (atomA == atomB) return;

            // 防呆：禁止跨分子
            string rootA = atomA.transform.root.name;
            string rootB = atomB.transform.root.name;
            if (rootA != rootB)
            {
                Debug.LogWarning($"[DistanceTool] 無法跨 Molecule 配對：{rootA} vs {rootB}");
                ResetHover(atomA);
                ResetHover(atomB);
                return;
            }

            // 防呆：重複量測
            if (ActiveDistances.Any(d =>
                (d.atomA == atomA && d.atomB == atomB) ||
                (d.atomA == atomB && d.atomB == atomA)))
            {
                ResetHover(atomA);
                ResetHover(atomB);
                return;
            }

            // === DistanceGraph：AtomID 轉 File Index 後嘗試顯示 ===
            AtomInfo aiA = atomA.GetComponent<AtomInfo>();
            AtomInfo aiB = atomB.GetComponent<AtomInfo>();
            if (aiA == null || aiB == null)
            {
                Debug.LogWarning("[DistanceTool] AtomInfo 缺失，無法畫 DistanceGraph");
                return;
            }

            int aIdRuntime = aiA.AtomID;
            int bIdRuntime = aiB.AtomID;

            // Runtime AtomIDs are mapped through ToFileIndex before any FileIOReader per-pair
            // call.
            int fileIdxA = ToFileIndex(aIdRuntime);
            int fileIdxB = ToFileIndex(bIdRuntime);
            Debug.Log($"[DistanceTool] Pair selected -> fileIdx A={fileIdxA}, B={fileIdxB} | AtomID A={aIdRuntime}, B={bIdRuntime}");

            // Only the two logging calls below are inside the try, so a MissingMethodException
            // from either is swallowed and measuring continues.
            FileIOReader.Instance.ShowDistanceGraphFor(fileIdxA, fileIdxB, 200);
            try
            {
                FileIOReader.Instance.LogBondTimelineForPair(fileIdxA, fileIdxB, false);
                FileIOReader.Instance.LogDistanceAtKeysForPair(fileIdxA, fileIdxB);
            }
            catch (System.MissingMethodException) { }

            // === 計算距離 ===
            Vector3 posA = atomA.transform.localPosition;
            // The distance is taken after AtomsManager converts both local positions to chemical
            // coordinates, while the midpoint and line endpoints stay in local space.
            Vector3 posB = atomB.transform.localPosition;
            Vector3 chemA = AtomsManager.Instance.UnityToChemical(posA);
            Vector3 chemB = AtomsManager.Instance.UnityToChemical(posB);
            float distanceNumber = Vector3.Distance(chemA, chemB);

            // For example, posA (0,0,0) and posB (2,0,0) give a midPoint of (1,0,0).
            Vector3 midPoint = (posA + posB) * 0.5f;

            // molNo is one-based: active index 0 gives 1, and any other value is routed to the
            // molecule 2 panel below.
            int molNo = FileIOReader.Instance.ActiveMoleculeIndex + 1;
            GameObject distanceText = DistanceTextPoolManager.Instance.GetDistanceText(molNo);
            distanceText.transform.localPosition = midPoint;
            distanceText.SetActive(true);

            // LookAt points the label's forward axis at the camera; the extra 180° yaw turns it so
            // its front side faces the camera.
            if (Camera.main != null)
            {
                distanceText.transform.LookAt(Camera.main.transform);
                distanceText.transform.Rotate(0f, 180f, 0f);
            }

            // F2 keeps two decimals, so 1.5432 becomes "1.54 Å".
            string distanceTextValue = $"{distanceNumber:F2}" + " Å";
            TextMeshProUGUI tmp = distanceText.GetComponentInChildren<TextMeshProUGUI>();
            if (tmp != null) tmp.text = distanceTextValue;

            // The line is parented under the active molecule's dashed-line root. Its points are
            // local positions, which matches the pool's local-space renderers.
            var line = DottedLinePoolManager.Instance.GetLine(DottedLinePoolManager.Instance.dashedLineRoot[FileIOReader.Instance.ActiveMoleculeIndex]);
            line.positionCount = 2;
            line.SetPosition(0, posA);
            line.SetPosition(1, posB);
            line.gameObject.SetActive(true);

            // === Bond Type ===
            float value = 0;
            // atomPair key（原邏輯）
            string bondKey = string.Compare(atomA.name, atomB.name, System.StringComparison.Ordinal) < 0
                ? atomA.name + "-" + atomB.name
                : atomB.name + "-" + atomA.name;

            // 優先使用當前分子的 bond list
            // Only the active molecule's list is searched, since both molecules name their atoms
            // alike; with no match the bond type stays 0.
            var found = BondManager.Instance.currentBondTypeList[FileIOReader.Instance.ActiveMoleculeIndex]
                .FirstOrDefault(be => be.bondPair == bondKey);
            // bondKey orders the two names ordinally so either pick order yields the same key; for
            // example, "C1" and "H3" give "C1-H3" both ways.
            if (found != null)
            {
                value = found.type;
            }

            var info = new DistanceInfo
            {
                atomA = atomA,
                atomB = atomB,
                textObj = distanceText,
                distance = distanceTextValue,
                bondType = value,
                line = line,
                moleculeIndex = FileIOReader.Instance.ActiveMoleculeIndex,
            };
            ActiveDistances.Add(info);

            // The panel is chosen by molecule number: 1 goes to the first list and every other
            // value to the second.
            if (molNo == 1)
                GeometryMeasurementPanelManager.Instance.AddDistanceToMolecule1(info);
            else
                GeometryMeasurementPanelManager.Instance.AddDistanceToMolecule2(info);
        }
        #endregion

        #region 文字面向攝影機
        /// <summary>
        /// Exits without work when there is no main camera.
        /// </summary>
        public void UpdateTextRotations()
        {
            if (Camera.main == null) return;

            Transform camT = Camera.main.transform;

            for (int i = 0; i < ActiveDistances.Count; i++)
            {
                var info = ActiveDistances[i];
                GameObject textObj = info.textObj;
                // Labels that are missing or hidden are skipped.
                if (textObj == null || !textObj.activeSelf) continue;

                textObj.transform.LookAt(camT);
                textObj.transform.Rotate(0f, 180f, 0f);

                if (info.atomA != null && info.atomB != null)
                {
                    // Uses world positions, so the label follows atoms that have moved or been
                    // rescaled since the measurement. It is then offset 0.05 units toward the
                    // camera from the pair's midpoint.
                    Vector3 midPoint = (info.atomA.transform.position + info.atomB.transform.position) * 0.5f;
                    Vector3 toCamDir = (camT.position - midPoint).normalized;

                    float pushDistance = 0.05f;
                    textObj.transform.position = midPoint + toCamDir * pushDistance;
                }
            }
        }
        #endregion

        #region 外部操作
        /// <summary>
        /// Drops only the first record matching the pair in either order. Its label, line and hover
        /// state are left as they are.
        /// </summary>
        public void RemoveActiveDistanceRecord(GameObject atomA, GameObject atomB)
        {
            var target = ActiveDistances.FirstOrDefault(d =>
                (d.atomA == atomA && d.atomB == atomB) ||
                (d.atomA == atomB && d.atomB == atomA));

            if (target != null)
                ActiveDistances.Remove(target);
        }

        private void ResetHover(GameObject go)
        {
            // Null atoms, and objects without an ISelectable component, are left alone.
            if (go == null) return;
            var sel = go.GetComponent<ISelectable>();
            sel?.OnHoverExit();
        }

        /// <summary>
        /// 把 run-time 的 AtomID 轉成可用於 FileIOReader.atoms 的「檔案 index」。
        /// 若已經存在就直接回傳原 ID；否則回傳 +1 後的值。
        /// </summary>
        private int ToFileIndex(int atomIdRuntime)
        {
            // Looks the ID up in the active molecule's atomIndexToObject. If the ID is present it
            // is returned unchanged; otherwise ID + 1 is returned whether or not that key exists,
            // so 5 becomes 6 when 5 is absent.
            var data = FileIOReader.Instance.MoleculeDatas[FileIOReader.Instance.ActiveMoleculeIndex];
            if (data.atomIndexToObject.ContainsKey(atomIdRuntime))
                return atomIdRuntime;

            int alt = atomIdRuntime + 1;
            data.atomIndexToObject.ContainsKey(alt);
            return alt;
        }
        #endregion
    }
}
