/*
 * Holds distance, angle and dihedral measurement entries for two molecules in separate lists, and
 * shows each list in its own recyclable scroll view through a data source that also receives that
 * list's remove callback. Every add, remove or clear ends in SafeReloadOrMark. A visible view
 * reloads at once, while a hidden one gets a pending flag that LateUpdate retries each frame.
 * Removal returns the entry's pooled label and line, drops the tool's record and turns off an
 * atom's Outline once nothing in that molecule uses it. ApplyModifiedBondTypes rebuilds bonds for
 * entries marked dirty.
 */
using System;
using UnityEngine;
using PolyAndCode.UI;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;
using JALNORIO.SOLTETO;
using System.Linq;

namespace JALNORIO.SOLTETO
{
    public class GeometryMeasurementPanelManager : MonoBehaviour
    {
        /// <summary>
        /// Suffix _1 serves molecule list index 0 and _2 serves index 1, matching the lists and
        /// pending flags below. Awake assigns DataSource on the distance pair without a null check,
        /// so both of them need to be set in the Inspector.
        /// </summary>
        [SerializeField] private RecyclableScrollRect _distanceRecyclableScrollRect_1;
        [SerializeField] private RecyclableScrollRect _distanceRecyclableScrollRect_2;
        [SerializeField] private RecyclableScrollRect _angleRecyclableScrollRect_1;
        [SerializeField] private RecyclableScrollRect _angleRecyclableScrollRect_2;
        [SerializeField] private RecyclableScrollRect _dihedralRecyclableScrollRect_1;
        [SerializeField] private RecyclableScrollRect _dihedralRecyclableScrollRect_2;
        /// <summary>
        /// Each one is built in Awake from the list with the same suffix and from that list's
        /// remove callback; the angle and dihedral ones stay null when their scroll pair is
        /// incomplete.
        /// </summary>
        private DistanceListDataSource _dataSource_1 = null;
        private DistanceListDataSource _dataSource_2 = null;
        private AngleListDataSource _angleDataSource_1 = null;
        private AngleListDataSource _angleDataSource_2 = null;
        private DihedralListDataSource _dihedralDataSource_1 = null;
        private DihedralListDataSource _dihedralDataSource_2 = null;

        /// <summary>
        /// Set by the first instance to run Awake; any later instance destroys its own GameObject
        /// instead.
        /// </summary>
        public static GeometryMeasurementPanelManager Instance { get; private set; }

        // 各分子的量測資訊清單
        private readonly List<DistanceInfo> _distanceInfoList_1 = new List<DistanceInfo>();
        /// <summary>
        /// Readonly, and emptied only in place through Clear or RemoveAt, so the list instance
        /// passed to each data source in Awake is never replaced.
        /// </summary>
        private readonly List<DistanceInfo> _distanceInfoList_2 = new List<DistanceInfo>();
        private readonly List<AngleInfo> _angleInfoList_1 = new List<AngleInfo>();
        private readonly List<AngleInfo> _angleInfoList_2 = new List<AngleInfo>();
        private readonly List<DihedralInfo> _dihedralInfoList_1 = new List<DihedralInfo>();
        private readonly List<DihedralInfo> _dihedralInfoList_2 = new List<DihedralInfo>();
        /// <summary>
        /// True means a reload was requested while the matching scroll view was inactive.
        /// SafeReloadOrMark or TryFlushPending clears it once that view actually reloads.
        /// </summary>
        private bool _pendingReloadDistance1 = false;
        private bool _pendingReloadDistance2 = false;
        private bool _pendingReloadAngle1 = false;
        private bool _pendingReloadAngle2 = false;
        private bool _pendingReloadDihedral1 = false;
        private bool _pendingReloadDihedral2 = false;

        /// <summary>
        /// A null view is ignored and its flag is left as it was. An inactive view only gets
        /// flagged, and an active one clears the flag and reloads now. For example, adding a
        /// distance while the panel is hidden sets _pendingReloadDistance1, and the reload happens
        /// in the first LateUpdate after the view becomes active.
        /// </summary>
        private void SafeReloadOrMark(RecyclableScrollRect scroll, ref bool pendingFlag)
        {
            if (scroll == null) return;
            if (!scroll.gameObject.activeInHierarchy)
            {
                pendingFlag = true;
                return;
            }

            pendingFlag = false;
            scroll.ReloadData();
        }

        /// <summary>
        /// Unity runs this after Awake on the same object, so each view that has a data source
        /// already has it assigned before these reloads.
        /// </summary>
        private void OnEnable()
        {
            // 當面板被啟用時：先嘗試重整 Scrollview(1)，若仍為隱藏則保持 pending。
            SafeReloadOrMark(_distanceRecyclableScrollRect_1, ref _pendingReloadDistance1);
            SafeReloadOrMark(_distanceRecyclableScrollRect_2, ref _pendingReloadDistance2);
            SafeReloadOrMark(_angleRecyclableScrollRect_1, ref _pendingReloadAngle1);
            SafeReloadOrMark(_angleRecyclableScrollRect_2, ref _pendingReloadAngle2);
            SafeReloadOrMark(_dihedralRecyclableScrollRect_1, ref _pendingReloadDihedral1);
            SafeReloadOrMark(_dihedralRecyclableScrollRect_2, ref _pendingReloadDihedral2);
        }

        private void Awake()
        {
            // The duplicate returns before wiring any view, so only the first instance's lists
            // back the scroll views.
            if (Instance == null) Instance = this;
            else // 銷毀重複實例
            {
                Destroy(gameObject); return;
            }

            // 初始化 DataSource（每個索引下各有一套）
            _dataSource_1 = new DistanceListDataSource(_distanceInfoList_1, RemoveDistanceFromMolecule1);
            _dataSource_2 = new DistanceListDataSource(_distanceInfoList_2, RemoveDistanceFromMolecule2);

            _distanceRecyclableScrollRect_1.DataSource = _dataSource_1;
            _distanceRecyclableScrollRect_2.DataSource = _dataSource_2;
            // 初始化時，避免 Scroll 在未初始化的情況下被 ReloadData（會 NRE）
            // 若可見則立刻 ReloadData；若隱藏則標記為 pending
            SafeReloadOrMark(_distanceRecyclableScrollRect_1, ref _pendingReloadDistance1);
            SafeReloadOrMark(_distanceRecyclableScrollRect_2, ref _pendingReloadDistance2);

            // Both angle views must be assigned for either one to be wired; if one of them is
            // missing, neither gets a data source.
            if (_angleRecyclableScrollRect_1 != null && _angleRecyclableScrollRect_2 != null)
            {
                // 初始化 AngleDataSource
                _angleDataSource_1 = new AngleListDataSource(_angleInfoList_1, RemoveAngleFromMolecule1);
                _angleDataSource_2 = new AngleListDataSource(_angleInfoList_2, RemoveAngleFromMolecule2);

                _angleRecyclableScrollRect_1.DataSource = _angleDataSource_1;
                _angleRecyclableScrollRect_2.DataSource = _angleDataSource_2;
                // 初始化時，避免 Scroll 在未初始化的情況下被 ReloadData（會 NRE）
                SafeReloadOrMark(_angleRecyclableScrollRect_1, ref _pendingReloadAngle1);
                SafeReloadOrMark(_angleRecyclableScrollRect_2, ref _pendingReloadAngle2);
            }

            if (_dihedralRecyclableScrollRect_1 != null && _dihedralRecyclableScrollRect_2 != null)
            {
                _dihedralDataSource_1 = new DihedralListDataSource(_dihedralInfoList_1, RemoveDihedralFromMolecule1);
                _dihedralDataSource_2 = new DihedralListDataSource(_dihedralInfoList_2, RemoveDihedralFromMolecule2);

                _dihedralRecyclableScrollRect_1.DataSource = _dihedralDataSource_1;
                _dihedralRecyclableScrollRect_2.DataSource = _dihedralDataSource_2;
                SafeReloadOrMark(_dihedralRecyclableScrollRect_1, ref _pendingReloadDihedral1);
                SafeReloadOrMark(_dihedralRecyclableScrollRect_2, ref _pendingReloadDihedral2);
            }
        }

        private void LateUpdate()
        {
            // 在每一幀結束時，若先前嘗試重整但因不可見被標記，
            // 此時再次嘗試重整，以確保一旦可見就會被刷新。
            FlushPendingReloads();
        }

        /// <summary>
        /// Runs from LateUpdate, which comes after every Update in the frame, so a panel activated
        /// during Update is refreshed in that same frame.
        /// </summary>
        private void FlushPendingReloads()
        {
            // 逐一檢查 pending 標記並在可見時重整
            TryFlushPending(_distanceRecyclableScrollRect_1, ref _pendingReloadDistance1);
            TryFlushPending(_distanceRecyclableScrollRect_2, ref _pendingReloadDistance2);
            TryFlushPending(_angleRecyclableScrollRect_1, ref _pendingReloadAngle1);
            TryFlushPending(_angleRecyclableScrollRect_2, ref _pendingReloadAngle2);
            TryFlushPending(_dihedralRecyclableScrollRect_1, ref _pendingReloadDihedral1);
            TryFlushPending(_dihedralRecyclableScrollRect_2, ref _pendingReloadDihedral2);
        }

        /// <summary>
        /// With no pending flag this returns at once. A null view clears the flag, because that
        /// view can never reload. An inactive view leaves the flag set, so the check repeats on the
        /// next frame.
        /// </summary>
        private void TryFlushPending(RecyclableScrollRect scroll, ref bool pendingFlag)
        {
            if (!pendingFlag) return;
            if (scroll == null) { pendingFlag = false; return; }
            if (scroll.gameObject.activeInHierarchy)
            {
                pendingFlag = false;
                scroll.ReloadData();
            }
        }

        /// <summary>
        /// Only stores the entry and refreshes the view, with no check for an existing pair. The
        /// label, line and outline the entry carries are taken back only on removal or on a
        /// molecule clear.
        /// </summary>
        public void AddDistanceToMolecule1(DistanceInfo info)
        {
            _distanceInfoList_1.Add(info);
            SafeReloadOrMark(_distanceRecyclableScrollRect_1, ref _pendingReloadDistance1);
        }

        public void AddDistanceToMolecule2(DistanceInfo info)
        {
            _distanceInfoList_2.Add(info);
            SafeReloadOrMark(_distanceRecyclableScrollRect_2, ref _pendingReloadDistance2);
        }

        /// <summary>
        /// Passed to _dataSource_1 in Awake. The 0 selects the first-molecule lists when outline
        /// use is checked.
        /// </summary>
        private void RemoveDistanceFromMolecule1(GameObject atomA, GameObject atomB)
        {
            RemoveDistanceFromList(0, _distanceInfoList_1, atomA, atomB);
            SafeReloadOrMark(_distanceRecyclableScrollRect_1, ref _pendingReloadDistance1);
        }

        private void RemoveDistanceFromMolecule2(GameObject atomA, GameObject atomB)
        {
            RemoveDistanceFromList(1, _distanceInfoList_2, atomA, atomB);
            SafeReloadOrMark(_distanceRecyclableScrollRect_2, ref _pendingReloadDistance2);
        }

        /// <summary>
        /// The first entry with the same two atoms in either order matches, so a call with (Y, X)
        /// removes an entry stored as (X, Y). When nothing matches, nothing changes, although the
        /// caller still refreshes the view.
        /// </summary>
        private void RemoveDistanceFromList(int moleculeListIndex, List<DistanceInfo> list, GameObject atomA, GameObject atomB)
        {
            int idx = list.FindIndex(d =>
                (d.atomA == atomA && d.atomB == atomB) ||
                (d.atomA == atomB && d.atomB == atomA)
            );
            if (idx == -1) return;
            DistanceInfo info = list[idx];
            if (info.textObj != null)
            {
                // The pool is keyed by the 1-based molecule number the label was taken with.
                DistanceTextPoolManager.Instance.ReturnDistanceText(info.textObj, info.moleculeIndex + 1);
                info.textObj = null;
            }
            if (info.line != null)
            {
                DottedLinePoolManager.Instance.ReturnLine(info.line);
                info.line = null;
            }

            // The entry is removed before the outline checks, so the entry being removed no longer
            // counts as a use of its own atoms.
            list.RemoveAt(idx);
            DisableOutlineIfUnusedAcrossAll(moleculeListIndex, atomA);
            DisableOutlineIfUnusedAcrossAll(moleculeListIndex, atomB);
            // 從目前分子作用中的 GeometryMeasurementTool 記錄中移除距離（用於鍵合重建）
            if (RaycastDetector.Instance != null && RaycastDetector.Instance.distanceTool != null)
            {
                RaycastDetector.Instance.distanceTool.RemoveActiveDistanceRecord(atomA, atomB);
            }
        }

        /// <summary>
        /// As with distances, this stores and refreshes only; the arc, label and line are released
        /// in RemoveAngleFromList.
        /// </summary>
        public void AddAngleToMolecule1(AngleInfo info)
        {
            _angleInfoList_1.Add(info);
            SafeReloadOrMark(_angleRecyclableScrollRect_1, ref _pendingReloadAngle1);
        }

        public void AddAngleToMolecule2(AngleInfo info)
        {
            _angleInfoList_2.Add(info);
            SafeReloadOrMark(_angleRecyclableScrollRect_2, ref _pendingReloadAngle2);
        }

        private void RemoveAngleFromMolecule1(GameObject A, GameObject B, GameObject C)
        {
            RemoveAngleFromList(0, _angleInfoList_1, A, B, C);
            SafeReloadOrMark(_angleRecyclableScrollRect_1, ref _pendingReloadAngle1);
        }

        private void RemoveAngleFromMolecule2(GameObject A, GameObject B, GameObject C)
        {
            RemoveAngleFromList(1, _angleInfoList_2, A, B, C);
            SafeReloadOrMark(_angleRecyclableScrollRect_2, ref _pendingReloadAngle2);
        }

        /// <summary>
        /// The vertex B must sit in the middle, and only the two ends may swap. An entry (O1, C2,
        /// H3) matches a call with (H3, C2, O1) but not one with (C2, O1, H3).
        /// </summary>
        private void RemoveAngleFromList(int moleculeListIndex, List<AngleInfo> list, GameObject A, GameObject B, GameObject C)
        {
            int idx = list.FindIndex(x =>
                (x.atomA == A && x.atomB == B && x.atomC == C) ||
                (x.atomA == C && x.atomB == B && x.atomC == A)
            );
            if (idx == -1) return;
            AngleInfo info = list[idx];
            if (info.textObj != null)
            {
                // Angle labels come from the same text pool as distances, keyed by the entry's
                // molecule index plus one.
                DistanceTextPoolManager.Instance.ReturnDistanceText(info.textObj, info.moleculeIndex + 1);
                info.textObj = null;
            }
            if (info.line != null)
            {
                DottedLinePoolManager.Instance.ReturnLine(info.line);
                info.line = null;
            }

            // 銷毀角度可視化圓弧（如果存在）
            if (RaycastDetector.Instance != null && RaycastDetector.Instance.angleTool != null)
            {
                // The arc is found by the name stored on the entry, so an entry with no name keeps
                // whatever arc it had.
                if (!string.IsNullOrEmpty(info.visualRootName))
                {
                    RaycastDetector.Instance.angleTool.DestroyAngleVisualByName(info.visualRootName);
                }
            }

            // 從列表移除整筆角度記錄
            list.RemoveAt(idx);

            // 同步從追蹤工具的作用中角度記錄中移除（用於鍵值重建）
            if (RaycastDetector.Instance != null && RaycastDetector.Instance.angleTool != null)
            {
                RaycastDetector.Instance.angleTool.RemoveActiveAngleRecord(A, B, C);
            }
            // Disable outline for these three atoms if no longer referenced in other measurements
            DisableOutlineIfUnusedAcrossAll(moleculeListIndex, A);
            DisableOutlineIfUnusedAcrossAll(moleculeListIndex, B);
            DisableOutlineIfUnusedAcrossAll(moleculeListIndex, C);
        }

        public void AddDihedralToMolecule1(DihedralInfo info)
        {
            _dihedralInfoList_1.Add(info);
            SafeReloadOrMark(_dihedralRecyclableScrollRect_1, ref _pendingReloadDihedral1);
        }

        public void AddDihedralToMolecule2(DihedralInfo info)
        {
            _dihedralInfoList_2.Add(info);
            SafeReloadOrMark(_dihedralRecyclableScrollRect_2, ref _pendingReloadDihedral2);
        }

        private void RemoveDihedralFromMolecule1(GameObject A, GameObject B, GameObject C, GameObject D)
        {
            RemoveDihedralFromList(0, _dihedralInfoList_1, A, B, C, D);
            SafeReloadOrMark(_dihedralRecyclableScrollRect_1, ref _pendingReloadDihedral1);
        }

        private void RemoveDihedralFromMolecule2(GameObject A, GameObject B, GameObject C, GameObject D)
        {
            RemoveDihedralFromList(1, _dihedralInfoList_2, A, B, C, D);
            SafeReloadOrMark(_dihedralRecyclableScrollRect_2, ref _pendingReloadDihedral2);
        }

        /// <summary>
        /// Matches either the same order A-B-C-D or the full reverse D-C-B-A. Any other permutation
        /// of the four atoms is treated as a different dihedral.
        /// </summary>
        private void RemoveDihedralFromList(int moleculeListIndex, List<DihedralInfo> list, GameObject A, GameObject B, GameObject C, GameObject D)
        {
            int idx = list.FindIndex(x =>
                (x.atomA == A && x.atomB == B && x.atomC == C && x.atomD == D) ||
                (x.atomA == D && x.atomB == C && x.atomC == B && x.atomD == A)
            );
            if (idx == -1) return;
            DihedralInfo info = list[idx];
            if (info.textObj != null)
            {
                DistanceTextPoolManager.Instance.ReturnDistanceText(info.textObj, info.moleculeIndex + 1);
                info.textObj = null;
            }
            if (info.line != null)
            {
                DottedLinePoolManager.Instance.ReturnLine(info.line);
                info.line = null;
            }

            list.RemoveAt(idx);
            // The tool forgets the record too, as for distances and angles, so the same four atoms
            // can be measured again and lose their measured highlight.
            RaycastDetector.Instance?.dihedralTool.ActiveDihedrals.Remove(info);

            // When user removes a dihedral entry from the info panel, destroy the
            // shared/visual dihedral planes if this was the last dihedral.
            if (list.Count == 0 && RaycastDetector.Instance != null && RaycastDetector.Instance.dihedralTool != null)
            {
                RaycastDetector.Instance.dihedralTool.DestroyDihedralPlanes();
            }
            // Disable outline for these four atoms if no longer referenced in other measurements
            DisableOutlineIfUnusedAcrossAll(moleculeListIndex, A);
            DisableOutlineIfUnusedAcrossAll(moleculeListIndex, B);
            DisableOutlineIfUnusedAcrossAll(moleculeListIndex, C);
            DisableOutlineIfUnusedAcrossAll(moleculeListIndex, D);
        }

        /// <summary>
        /// "All" here means the distance, angle and dihedral lists of the same molecule, not both
        /// molecules. The Outline is looked for on the atom first and then on its children, and a
        /// null atom is ignored.
        /// </summary>
        private void DisableOutlineIfUnusedAcrossAll(int moleculeListIndex, GameObject atom)
        {
            if (atom == null) return;
            if (IsAtomUsedInDistance(moleculeListIndex, atom) || IsAtomUsedInAngle(moleculeListIndex, atom) || IsAtomUsedInDihedral(moleculeListIndex, atom)) return;
            var outline = atom.GetComponent<Outline>() ?? atom.GetComponentInChildren<Outline>();
            if (outline != null)
                outline.enabled = false;
        }

        /// <summary>
        /// In these three checks, index 0 selects the _1 lists and any other value selects the _2
        /// lists.
        /// </summary>
        private bool IsAtomUsedInDistance(int moleculeListIndex, GameObject atom)
            => (moleculeListIndex == 0 ? _distanceInfoList_1 : _distanceInfoList_2).Any(d => d.atomA == atom || d.atomB == atom);

        private bool IsAtomUsedInAngle(int moleculeListIndex, GameObject atom)
            => (moleculeListIndex == 0 ? _angleInfoList_1 : _angleInfoList_2).Any(x => x.atomA == atom || x.atomB == atom || x.atomC == atom);

        private bool IsAtomUsedInDihedral(int moleculeListIndex, GameObject atom)
            => (moleculeListIndex == 0 ? _dihedralInfoList_1 : _dihedralInfoList_2).Any(x => x.atomA == atom || x.atomB == atom || x.atomC == atom || x.atomD == atom);

        /// <summary>
        /// 當 DropdownHandler 把使用者選定的新 BondType 寫回到 DistanceInfo.bondType，
        /// （並將 DistanceInfo.isBondTypeDirty = true），請使用此 API 來實際重建化學鍵。
        /// 流程：
        /// 1. 清除舊的 CurrentBondConfig 中相同的一條鍵（BondEntry）
        /// 2. 在 CurrentBondConfig 新增使用者選定的 BondEntry
        /// 3. 從 BondBuilder.GetBondTransforms 拿出該鍵舊有的 visual GameObject 回池
        /// 4. 呼叫 BondBuilder.CreateBonds(...) 建立新的鍵
        /// 5. 設定 DistanceInfo.isBondTypeDirty = false 以免重複執行
        /// </summary>
        public void ApplyModifiedBondTypes()
        {
            // 以目前啟用的分子要遍歷並「套用剛剛被修改過 (isBondTypeDirty == true）的 DistanceInfo」
            int moleculeIndex = FileIOReader.Instance.ActiveMoleculeIndex;
            // The molecule comes from FileIOReader.ActiveMoleculeIndex, so dirty entries in the
            // other molecule's list are left for a call made while that molecule is active.
            var distanceInfos = (moleculeIndex == 0) ? _distanceInfoList_1 : _distanceInfoList_2;
            var data = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            var parsedAtoms = data.MoleculeParsedAtomList;
            var currentBondConfig = BondManager.Instance.bondConfigs[moleculeIndex];
            var currentBondTypeList = currentBondConfig.currentBondTypeList;
            // The loop below removes bond visuals from this dictionary. Its keys are the bond
            // GameObjects, and each value holds the two end Transforms.
            var bondTransDict = BondBuilder.GetBondTransforms(moleculeIndex);
            var bondDistanceList = FileIOReader.Instance.BondDistanceLists[moleculeIndex];
            var atomToBondParentMap = FileIOReader.Instance.AtomToBondParentMaps[moleculeIndex];
            var bondsRoot = FileIOReader.Instance.BondsRoots[moleculeIndex].transform;
            float scale = data.scale;
            // 搜尋所有 DistanceInfo，若 isBondTypeDirty == true，就表示使用者在 DropdownHandler 改了 BondType
            foreach (var dist in distanceInfos)
            {
                // Entries skipped by this or any later continue keep isBondTypeDirty set, so a
                // later call tries them again.
                if (!dist.isBondTypeDirty) continue;
                if (dist.atomA == null || dist.atomB == null) continue; // 防呆檢查，若是沒有 atomA、atomB 則跳過
                // 取得兩顆原子在 int[] 中的「index」
                int idxA = GetAtomIndexFromName(dist.atomA.name);
                int idxB = GetAtomIndexFromName(dist.atomB.name);
                // 在 parsedAtoms 裡面找出相應的 Atom 物件
                var atomAData = parsedAtoms.FirstOrDefault(a => a.index == idxA);
                var atomBData = parsedAtoms.FirstOrDefault(a => a.index == idxB);
                if (atomAData == null || atomBData == null) continue;
                // The smaller index always comes first, so idxA 26 and idxB 16 give (16, 26) for
                // SetBondType.
                var atomKey = idxA < idxB
                    ? (idxA, idxB)
                    : (idxB, idxA);
                // 計算字典key的兩個順序
                var keyTmpA = $"{atomAData.element}{atomAData.index}";
                var keyTmpB = $"{atomBData.element}{atomBData.index}";
                // The order here is by ordinal string, not by number. "Fe26" and "Cl16" give
                // "Cl16-Fe26" since 'C' sorts before 'F', and "C10" and "C9" give "C10-C9" since
                // '1' sorts before '9'.
                string key = String.Compare(keyTmpA, keyTmpB, StringComparison.Ordinal) < 0 ? (keyTmpA + "-" + keyTmpB) : (keyTmpB + "-" + keyTmpA);

                // 1) 移除 currentBondTypeList 裡舊的那一筆 BondEntry.pair (相當於 a-b將被 b-a 覆蓋）[key 必須要按順序後組合]
                var oldEntry = currentBondTypeList.FirstOrDefault(be => be.bondPair == key);
                // Old bond visuals are looked up and returned only inside this branch, that is,
                // only when the pair already had an entry in currentBondTypeList.
                if (oldEntry != null)
                {
                    currentBondTypeList.Remove(oldEntry);
                    // 把 index 重新排序
                    for (int i = 0; i < currentBondTypeList.Count; i++)
                        currentBondTypeList[i].index = i + 1;

                    // 從畫面上回收對應那一條圓柱棍子 (bondTransDict 裡面以 atomParentGO（中點物件) 作為鍵)
                    List<GameObject> visualsToReturn = bondTransDict
                        .Where(kvp =>
                        {
                            // kvp.Value.Item1 與 Item2（兩端原子的 Transform）的名稱: e.g. "Fe26", "Cl16"
                            var t1 = kvp.Value.Item1; // 得到以下這兩行才會用到的是 Transform，我們再透過他的 gameObject 取得 GameObject
                            var t2 = kvp.Value.Item2;

                            // The end atoms' names are parsed the same way as dist.atomA and
                            // dist.atomB, so the two sides are compared by number only, in either
                            // order.
                            int i1 = GetAtomIndexFromName(t1.gameObject.name);
                            int i2 = GetAtomIndexFromName(t2.gameObject.name);
                            return (i1 == idxA && i2 == idxB)
                                || (i1 == idxB && i2 == idxA);
                        })
                        .Select(kvp => kvp.Key)
                        .ToList();

                    // ToList above takes a snapshot of the keys first, which lets this loop remove
                    // them from bondTransDict without changing a collection that is still being
                    // enumerated.
                    foreach (var vis in visualsToReturn)
                    {
                        // 先把舊有的鍵 GameObject 回池
                        bondTransDict.Remove(vis);
                        BondPoolManager.Instance.ReturnBond(vis);
                        // Each returned visual also leaves bondDistanceList, the same list that
                        // CreateBonds receives below.
                        bondDistanceList.Remove(vis);
                    }

                }
                // 2) 在 currentBondTypeList 尾端新增一筆新的 BondEntry（index 為「目前數量+1」）
                int newIndex = currentBondTypeList.Count + 1;
                currentBondTypeList.Add(new BondEntry
                {
                    index = newIndex,
                    bondPair = key,
                    type = dist.bondType
                });

                // 3) 建立新的化學鍵 (化學鍵圓柱)
                // 找到 atomA 的 parent（如果它剛才被搬進某個 bondParentGO 底下，那就用它; 否則用 bondsRoot)
                Transform bondParentT = atomToBondParentMap.TryGetValue(dist.atomA, out var p) ? p : bondsRoot;
                // The bond is built from the atoms' current world positions and the molecule's
                // scale, and it is given bondDistanceList.
                BondBuilder.CreateBonds(
                    dist.atomA.transform.position,
                    dist.atomB.transform.position,
                    dist.bondType,
                    dist.atomA,
                    dist.atomB,
                    bondParentT,
                    bondDistanceList,
                    scale
                );
                // SetBondType updates the in-memory data only.
                data.SetBondType((atomKey.Item1, atomKey.Item2), dist.bondType);
                // 4) 把 dirty flag 設為 false（避免下一次重複執行相同動作）
                dist.isBondTypeDirty = false;
            }
        }

        /// <summary>
        /// 將指定分子中兩顆原子的距離改為目標距離，並同步對應的 MoleculeData
        /// </summary>
        /// <param name="moleculeIndex">分子索引</param>
        /// <param name="atomA">原子a索引</param>
        /// <param name="atomB">原子b索引</param>
        /// <param name="targetDistance">要改變的距離</param>
        /// <returns></returns>
        public bool ApplyDistanceChange(int moleculeIndex, int atomA, int atomB, float targetDistance)
        {
            if (FileIOReader.Instance == null) return false;
            // Returns false without changing anything when the reader is missing, the index is out
            // of range or the molecule data is null.
            if (moleculeIndex < 0 || moleculeIndex >= FileIOReader.Instance.MoleculeDatas.Length) return false;

            var data = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            if (data == null) return false;

            // The atom arguments are indices, not GameObjects. The result is the utility's own
            // success flag, and no list here or scroll view is refreshed.
            bool ok = DistanceMoveUtility.TryApplyDistanceChange(data, atomA, atomB, targetDistance);
            if (!ok) return false;

            return true;
        }

        /// <summary>
        /// Parsing starts at the first digit and runs to the end of the name: "Fe26" gives 26. If
        /// that tail does not parse, later digits are tried in turn, so "C1a" gives -1. A name
        /// without digits also gives -1.
        /// </summary>
        private int GetAtomIndexFromName(string atomName)
        {
            // 拆分成「元素符號」與「尾端數字」，e.g. "Fe26" → element: "Fe", index: 26
            for (int i = 0; i < atomName.Length; i++)
            {
                if (char.IsDigit(atomName[i]))
                {
                    if (int.TryParse(atomName.Substring(i), out int parsed))
                        return parsed;
                }
            }
            return -1;
        }

        /// <summary>
        /// Unlike ClearAllForMolecule, this drops every entry in all six lists without returning
        /// pooled labels or lines, resetting outlines or touching tool records.
        /// </summary>
        public void ClearAllEntries()
        {
            // Distances
            _distanceInfoList_1.Clear();
            _distanceInfoList_2.Clear();
            SafeReloadOrMark(_distanceRecyclableScrollRect_1, ref _pendingReloadDistance1);
            SafeReloadOrMark(_distanceRecyclableScrollRect_2, ref _pendingReloadDistance2);

            // Angles
            _angleInfoList_1.Clear();
            _angleInfoList_2.Clear();
            SafeReloadOrMark(_angleRecyclableScrollRect_1, ref _pendingReloadAngle1);
            SafeReloadOrMark(_angleRecyclableScrollRect_2, ref _pendingReloadAngle2);

            // Dihedrals
            _dihedralInfoList_1.Clear();
            _dihedralInfoList_2.Clear();
            SafeReloadOrMark(_dihedralRecyclableScrollRect_1, ref _pendingReloadDihedral1);
            SafeReloadOrMark(_dihedralRecyclableScrollRect_2, ref _pendingReloadDihedral2);
        }

        /// <summary>
        /// Clear the measurement lists for the specified molecule index (0 or 1), returning pooled
        /// texts/lines and disabling outlines of atoms no longer measured. Angle and dihedral rows
        /// go too: the tools have already removed their labels and visuals.
        /// </summary>
        public void ClearAllForMolecule(int moleculeListIndex)
        {
            // Index 0 clears the first molecule, and any other value clears the second.
            if (moleculeListIndex == 0)
            {
                // Distances are removed before the angle and dihedral lists are cleared, so an
                // atom still used by an angle or dihedral keeps its outline, and these clears do
                // not turn it off afterwards.
                ClearDistanceList(0, _distanceInfoList_1);
                SafeReloadOrMark(_distanceRecyclableScrollRect_1, ref _pendingReloadDistance1);
                _angleInfoList_1.Clear();
                SafeReloadOrMark(_angleRecyclableScrollRect_1, ref _pendingReloadAngle1);
                _dihedralInfoList_1.Clear();
                SafeReloadOrMark(_dihedralRecyclableScrollRect_1, ref _pendingReloadDihedral1);
            }
            else
            {
                ClearDistanceList(1, _distanceInfoList_2);
                SafeReloadOrMark(_distanceRecyclableScrollRect_2, ref _pendingReloadDistance2);
                _angleInfoList_2.Clear();
                SafeReloadOrMark(_angleRecyclableScrollRect_2, ref _pendingReloadAngle2);
                _dihedralInfoList_2.Clear();
                SafeReloadOrMark(_dihedralRecyclableScrollRect_2, ref _pendingReloadDihedral2);
            }
        }

        /// <summary>
        /// Clear entries for the currently active molecule (FileIOReader.ActiveMoleculeIndex).
        /// </summary>
        public void ClearActiveMolecule()
        {
            // With no reader present, this returns without clearing anything.
            if (FileIOReader.Instance == null) return;
            ClearAllForMolecule(FileIOReader.Instance.ActiveMoleculeIndex);
        }

        /// <summary>
        /// 清空單一分子的距離資訊：
        /// 1) 先逐筆回收 TMP/線段到池
        /// 2) 清空列表
        /// </summary>
        private void ClearDistanceList(int moleculeListIndex, List<DistanceInfo> list)
        {
            // 逐筆移除記錄（RemoveDistanceFromList 會 disable outline & 從 RaycastDetector 的活動表移除）
            // 備註：使用快照避免在 foreach 同時被修改
            foreach (var info in new List<DistanceInfo>(list))
            {
                if (info == null) continue;
                RemoveDistanceFromList(moleculeListIndex, list, info.atomA, info.atomB);
            }

            // 安全起見，再掃一次清掉可能殘餘的 TMP/線段物件
            foreach (var info in list)
            {
                if (info == null) continue;
                if (info.textObj != null)
                {
                    // Here the pool key is the list's index plus one, not the entry's own
                    // moleculeIndex as in RemoveDistanceFromList.
                    DistanceTextPoolManager.Instance.ReturnDistanceText(info.textObj, moleculeListIndex + 1);
                    info.textObj = null;
                }
                if (info.line != null)
                {
                    DottedLinePoolManager.Instance.ReturnLine(info.line);
                    info.line = null;
                }
            }

            // Drops anything still left, including any null entries that both passes skipped.
            list.Clear();
        }
    }
}
