/*
 * Keeps two scrollable bond lists, one per molecule, in step with the molecule data held by
 * FileIOReader and with the selection highlights in the scene. RebuildFromMolecule fills a list
 * from a molecule's bond table. ApplyBondTypeChange edits one bond in the data, then the scene,
 * then the list, in that order. SelectBondPair and ClearBondSelection flag entries and scene
 * visuals without reloading. Every path that changes list contents ends in SafeReloadOrMark, which
 * reloads at once while the scroll view is active and otherwise sets a pending flag that
 * LateUpdate clears once the view becomes active. Index 0 addresses the first list and scroll
 * view; any other index addresses the second.
 */
using PolyAndCode.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace JALNORIO.SOLTETO
{
    public class BondTypePanelManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; each later instance destroys its own GameObject in
        /// Awake.
        /// </summary>
        public static BondTypePanelManager Instance { get; private set; }

        [SerializeField] RecyclableScrollRect _bondRecyclableScrollRect_1;
        [SerializeField] RecyclableScrollRect _bondRecyclableScrollRect_2;

        /// <summary>
        /// The lists are readonly, so they are cleared, refilled and edited in place, and the
        /// instance handed to each data source in Awake is never replaced.
        /// </summary>
        readonly List<BondTypeInfo> _bondInfoList_1 = new List<BondTypeInfo>();
        readonly List<BondTypeInfo> _bondInfoList_2 = new List<BondTypeInfo>();

        BondTypeListDataSource _bondDataSource_1;
        BondTypeListDataSource _bondDataSource_2;

        /// <summary>
        /// Set when a reload was requested while the matching scroll view was inactive; LateUpdate
        /// polls it every frame.
        /// </summary>
        bool _pendingReloadBond1 = false;
        bool _pendingReloadBond2 = false;

        void Awake()
        {
            if (Instance == null)
                Instance = this;
            else
            {
                // The return keeps a duplicate from wiring data sources or starting reloads,
                // because Destroy only takes effect later in the frame.
                Destroy(gameObject);
                return;
            }

            // Each data source gets its list and the value 0 or 1, the same numbers the public
            // methods use to pick a list.
            _bondDataSource_1 = new BondTypeListDataSource(_bondInfoList_1, 0);
            _bondDataSource_2 = new BondTypeListDataSource(_bondInfoList_2, 1);

            if (_bondRecyclableScrollRect_1 != null)
                _bondRecyclableScrollRect_1.DataSource = _bondDataSource_1;

            if (_bondRecyclableScrollRect_2 != null)
                _bondRecyclableScrollRect_2.DataSource = _bondDataSource_2;

            // A view that starts inactive is only flagged here and reloads later from LateUpdate.
            SafeReloadOrMark(_bondRecyclableScrollRect_1, ref _pendingReloadBond1);
            SafeReloadOrMark(_bondRecyclableScrollRect_2, ref _pendingReloadBond2);
        }

        void OnEnable()
        {
            // LateUpdate does not run while this component is disabled, so enabling it reloads
            // both lists directly rather than waiting on the pending flags.
            SafeReloadOrMark(_bondRecyclableScrollRect_1, ref _pendingReloadBond1);
            SafeReloadOrMark(_bondRecyclableScrollRect_2, ref _pendingReloadBond2);
        }

        void LateUpdate()
        {
            // Runs after Update each frame and starts any reload that was deferred while its view
            // was inactive.
            TryFlushPending(_bondRecyclableScrollRect_1, ref _pendingReloadBond1);
            TryFlushPending(_bondRecyclableScrollRect_2, ref _pendingReloadBond2);
        }

        void SafeReloadOrMark(RecyclableScrollRect scroll, ref bool pendingFlag)
        {
            // A list with no scroll view assigned is neither reloaded nor flagged.
            if (scroll == null) return;

            // activeInHierarchy is false when the scroll object or any parent is inactive; the
            // reload then waits for TryFlushPending.
            if (!scroll.gameObject.activeInHierarchy)
            {
                pendingFlag = true;
                return;
            }

            // Clearing the flag first stops LateUpdate from starting a second reload for the same
            // request.
            pendingFlag = false;
            StartCoroutine(ReloadAndRestoreScroll(scroll));
        }

        IEnumerator ReloadAndRestoreScroll(RecyclableScrollRect scroll)
        {
            // Normalized positions run from 0 to 1, so the view returns to the same fraction of
            // its content rather than the same pixel offset. A list scrolled halfway (0.5) over 20
            // entries sits halfway over 40 after the reload. The defaults, 1 vertical and 0
            // horizontal, are the top and left edges.
            var sr = scroll.GetComponent<ScrollRect>();
            float vertical = 1f;
            float horizontal = 0f;

            if (sr != null)
            {
                vertical = sr.verticalNormalizedPosition;
                horizontal = sr.horizontalNormalizedPosition;
            }

            scroll.ReloadData();

            // Waits one frame and forces a canvas layout pass so the content size reflects the
            // reloaded data before the saved position is written back.
            yield return null;
            Canvas.ForceUpdateCanvases();

            if (sr != null)
            {
                sr.verticalNormalizedPosition = vertical;
                sr.horizontalNormalizedPosition = horizontal;
            }
        }

        void TryFlushPending(RecyclableScrollRect scroll, ref bool pendingFlag)
        {
            if (!pendingFlag) return;

            // Unity's null check is also true for a destroyed object; clearing the flag then stops
            // the view from being polled every frame.
            if (scroll == null)
            {
                pendingFlag = false;
                return;
            }

            // While the view is still inactive the flag stays set and the check repeats next
            // frame.
            if (scroll.gameObject.activeInHierarchy)
            {
                pendingFlag = false;
                StartCoroutine(ReloadAndRestoreScroll(scroll));
            }
        }

        // =========================
        // 重建 bond list
        // =========================

        public void RebuildFromMolecule(int moleculeIndex)
        {
            // The list is cleared before the null check, so a missing molecule or bond table
            // leaves the list empty and the view reloads with nothing in it.
            var targetList = (moleculeIndex == 0) ? _bondInfoList_1 : _bondInfoList_2;
            targetList.Clear();

            // Requires FileIOReader.Instance to be set and moleculeIndex to be a valid index into
            // MoleculeDatas; neither is checked here.
            MoleculeData molecule = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            if (molecule == null || molecule.bondTypes == null)
            {
                if (moleculeIndex == 0)
                    SafeReloadOrMark(_bondRecyclableScrollRect_1, ref _pendingReloadBond1);
                else
                    SafeReloadOrMark(_bondRecyclableScrollRect_2, ref _pendingReloadBond2);
                return;
            }

            // Each key is an atom-index pair and each value is the bond type. Every entry starts
            // unselected, so a rebuild drops any earlier selection in this list.
            foreach (var kvp in molecule.bondTypes)
            {
                int atomA = kvp.Key.Item1;
                int atomB = kvp.Key.Item2;
                float type = kvp.Value;

                targetList.Add(new BondTypeInfo
                {
                    atomA = atomA,
                    atomB = atomB,
                    atomAName = GetAtomElementName(moleculeIndex, atomA),
                    atomBName = GetAtomElementName(moleculeIndex, atomB),
                    bondType = type,
                    isSelected = false
                });
            }

            // Sorts by first atom, then second: keys (2,5), (1,7), (1,3) become (1,3), (1,7),
            // (2,5). UpdateBondInfoListValue sorts with the same comparison, so added entries land
            // in the same order.
            targetList.Sort((x, y) =>
            {
                int c1 = x.atomA.CompareTo(y.atomA);
                if (c1 != 0) return c1;
                return x.atomB.CompareTo(y.atomB);
            });

            if (moleculeIndex == 0)
                SafeReloadOrMark(_bondRecyclableScrollRect_1, ref _pendingReloadBond1);
            else
                SafeReloadOrMark(_bondRecyclableScrollRect_2, ref _pendingReloadBond2);
        }

        /// <summary>
        /// Matches atoms by their index field rather than their position in the list, using a
        /// linear scan, and returns "?" when the molecule, its atom list or the atom is missing. It
        /// is called twice per bond, so a rebuild costs about bonds × atoms comparisons.
        /// </summary>
        string GetAtomElementName(int moleculeIndex, int atomIndex)
        {
            MoleculeData molecule = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            if (molecule == null || molecule.MoleculeParsedAtomList == null)
                return "?";

            for (int i = 0; i < molecule.MoleculeParsedAtomList.Count; i++)
            {
                Atom atom = molecule.MoleculeParsedAtomList[i];
                if (atom != null && atom.index == atomIndex)
                    return atom.element;
            }

            return "?";
        }

        /// <summary>
        /// Empties both lists and reloads them; scene visuals and molecule data are left untouched.
        /// </summary>
        public void ClearAllBondEntries()
        {
            _bondInfoList_1.Clear();
            _bondInfoList_2.Clear();

            SafeReloadOrMark(_bondRecyclableScrollRect_1, ref _pendingReloadBond1);
            SafeReloadOrMark(_bondRecyclableScrollRect_2, ref _pendingReloadBond2);
        }

        // =========================
        // 外部互動：點 atom 時，同步更新 panel + scene 選取狀態
        // =========================

        public void SelectBondPair(int moleculeIndex, int atomA, int atomB)
        {
            // Ordering the pair with Min/Max makes the match independent of argument order:
            // SelectBondPair(0, 5, 2) selects an entry stored as (2, 5) or as (5, 2).
            int pairA = Mathf.Min(atomA, atomB);
            int pairB = Mathf.Max(atomA, atomB);

            List<BondTypeInfo> targetList =
                (moleculeIndex == 0) ? _bondInfoList_1 : _bondInfoList_2;

            bool matched = false;

            // Every entry is rewritten, so only entries matching the pair stay selected and any
            // earlier selection in this list is cleared.
            for (int i = 0; i < targetList.Count; i++)
            {
                int cellA = Mathf.Min(targetList[i].atomA, targetList[i].atomB);
                int cellB = Mathf.Max(targetList[i].atomA, targetList[i].atomB);

                // 完全相等才視為同一個 bond pair
                bool isThis = (cellA == pairA && cellB == pairB);

                targetList[i].isSelected = isThis;
                if (isThis) matched = true;
            }

            // Scene highlights are updated even when no list entry matched, so an unlisted pair
            // still highlights its atoms.
            UpdateSceneSelectionVisuals(moleculeIndex, atomA, atomB);
            // Only restyles existing cells; the data is not reloaded, so the scroll position does
            // not move.
            RefreshVisibleItemStyles(moleculeIndex);

            if (!matched)
            {
                Debug.LogWarning($"[BondTypePanelManager] 找不到對應 bond pair: molecule={moleculeIndex}, ({atomA}, {atomB})");
            }
        }

        public void ClearBondSelection(int moleculeIndex)
        {
            List<BondTypeInfo> targetList =
                (moleculeIndex == 0) ? _bondInfoList_1 : _bondInfoList_2;

            for (int i = 0; i < targetList.Count; i++)
            {
                targetList[i].isSelected = false;
            }

            ClearSceneSelectionVisuals(moleculeIndex);
            RefreshVisibleItemStyles(moleculeIndex);
        }

        void RefreshVisibleItemStyles(int moleculeIndex)
        {
            RecyclableScrollRect scroll =
                (moleculeIndex == 0) ? _bondRecyclableScrollRect_1 : _bondRecyclableScrollRect_2;

            if (scroll == null)
                return;

            // The true argument includes inactive child cells as well as active ones.
            BondTypeItemCell[] cells = scroll.GetComponentsInChildren<BondTypeItemCell>(true);

            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i] == null)
                    continue;

                cells[i].RefreshVisualOnly();
            }
        }

        void UpdateSceneSelectionVisuals(int moleculeIndex, int atomA, int atomB)
        {
            // Searches the whole scene on every call, inactive objects included. Visuals of the
            // other molecule keep shouldSelect false and are deselected too, whereas
            // ClearSceneSelectionVisuals touches only the given molecule.
            PairSelectionVisual[] visuals = UnityEngine.Object.FindObjectsOfType<PairSelectionVisual>(true);

            int pairA = Mathf.Min(atomA, atomB);
            int pairB = Mathf.Max(atomA, atomB);

            for (int i = 0; i < visuals.Length; i++)
            {
                if (visuals[i] == null)
                    continue;

                bool shouldSelect = false;

                if (visuals[i].moleculeIndex == moleculeIndex)
                {
                    // An atom visual is highlighted when it is either endpoint; a bond visual only
                    // when its unordered pair equals the selected one. For atoms 2 and 5, atom
                    // visuals 2 and 5 and bond (5, 2) light up, but bond (2, 6) does not.
                    if (visuals[i].isAtom)
                    {
                        shouldSelect =
                            visuals[i].atomA == atomA ||
                            visuals[i].atomA == atomB;
                    }
                    else if (visuals[i].isBond)
                    {
                        int cellA = Mathf.Min(visuals[i].atomA, visuals[i].atomB);
                        int cellB = Mathf.Max(visuals[i].atomA, visuals[i].atomB);
                        shouldSelect = (cellA == pairA && cellB == pairB);
                    }
                }

                visuals[i].SetSelected(shouldSelect);
            }
        }

        void ClearSceneSelectionVisuals(int moleculeIndex)
        {
            PairSelectionVisual[] visuals = UnityEngine.Object.FindObjectsOfType<PairSelectionVisual>(true);

            for (int i = 0; i < visuals.Length; i++)
            {
                if (visuals[i] == null)
                    continue;

                // Only the given molecule's visuals are cleared; the other molecule's highlights
                // stay as they are.
                if (visuals[i].moleculeIndex != moleculeIndex)
                    continue;

                visuals[i].SetSelected(false);
            }
        }

        // =========================
        // 改鍵型後：重建 scene 中這一條 bond 視覺
        // =========================

        void RebuildSingleBondVisual(int moleculeIndex, int atomA, int atomB, float newBondType)
        {
            // Replaces the scene objects of one bond: it pools the old objects, builds new ones
            // unless the rounded type is zero or less, and tags them for selection.
            if (FileIOReader.Instance == null)
                return;

            MoleculeData molecule = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            if (molecule == null) return;
            if (molecule.atomIndexToObject == null) return;

            // Keys in bondObjects put the smaller atom index first, so (7, 3) and (3, 7) address
            // the same entry.
            var bondKey = (atomA < atomB)
                ? (atomA, atomB)
                : (atomB, atomA);

            GameObject objA;
            // The early returns below all happen before the old bond objects are removed, so a
            // missing atom object or bonds root leaves the old visual in place while the data may
            // already hold the new type.
            if (!molecule.atomIndexToObject.TryGetValue(atomA, out objA) || objA == null)
            {
                Debug.LogWarning($"[BondTypePanelManager] 找不到 atomA = {atomA}");
                return;
            }

            GameObject objB;
            if (!molecule.atomIndexToObject.TryGetValue(atomB, out objB) || objB == null)
            {
                Debug.LogWarning($"[BondTypePanelManager] 找不到 atomB = {atomB}");
                return;
            }

            GameObject bondsRoot = FileIOReader.Instance.BondsRoots[moleculeIndex];
            if (bondsRoot == null)
            {
                Debug.LogWarning($"[BondTypePanelManager] BondsRoots[{moleculeIndex}] == null");
                return;
            }

            // Each old object is returned to the pool and also taken out of this distance list and
            // the builder's transform list for the molecule, so neither list keeps a reference to
            // a pooled object.
            var bondDistanceList = FileIOReader.Instance.BondDistanceLists[moleculeIndex];

            // 1. 先回收舊 bond
            if (molecule.bondObjects.TryGetValue(bondKey, out List<GameObject> oldBonds) && oldBonds != null)
            {
                for (int i = 0; i < oldBonds.Count; i++)
                {
                    GameObject oldBond = oldBonds[i];
                    if (oldBond == null) continue;

                    BondPoolManager.Instance.ReturnBond(oldBond);
                    bondDistanceList.Remove(oldBond);
                    BondBuilder.GetBondTransforms(moleculeIndex).Remove(oldBond);
                }

                molecule.bondObjects.Remove(bondKey);
            }

            // 2. 決定新的顯示數量
            int newBondCount = Mathf.RoundToInt(newBondType);

            // 3. 若為 0，則只移除顯示，不重建
            if (newBondCount <= 0)
            {
                // Mathf.RoundToInt rounds halves to even: 0.4 and 0.5 give 0. A type of 0.4
                // therefore hides the bond while its data keeps 0.4.
                FileIOReader.Instance.RequestBondUpdate();
                return;
            }

            // 4. 重建新 bond
            // The order itself goes to the builder, which draws 1.5 as one solid and one dashed
            // cylinder.
            List<GameObject> newBonds = BondBuilder.CreateBonds(
                objA.transform.localPosition,
                objB.transform.localPosition,
                newBondType,
                objA,
                objB,
                bondsRoot.transform,
                bondDistanceList,
                molecule.scale
            );

            // The list from CreateBonds is stored under the normalized key, replacing the entry
            // removed above.
            molecule.bondObjects[bondKey] = newBonds;

            // 5. 新 bond 掛上 PairSelectionVisual
            if (newBonds != null)
            {
                for (int i = 0; i < newBonds.Count; i++)
                {
                    GameObject bondObj = newBonds[i];
                    if (bondObj == null) continue;

                    // An existing PairSelectionVisual is reused, otherwise one is added. SetupBond
                    // gets the atoms in the caller's order, which selection matching handles
                    // because it orders both pairs. SetSelected(false) starts each new object
                    // unhighlighted even if the pair is selected in the list.
                    PairSelectionVisual visual = bondObj.GetComponent<PairSelectionVisual>();
                    if (visual == null)
                        visual = bondObj.AddComponent<PairSelectionVisual>();

                    visual.SetupBond(moleculeIndex, atomA, atomB);
                    visual.SetSelected(false);
                }
            }

            FileIOReader.Instance.RequestBondUpdate();
        }

        // =========================
        // 改鍵型
        // =========================

        public void ApplyBondTypeChange(int moleculeIndex, int atomA, int atomB, float newBondType)
        {
            // The singleton, the index range and the molecule are all checked before anything
            // changes, so an invalid call logs a warning and leaves data, scene and list
            // untouched.
            if (FileIOReader.Instance == null)
            {
                Debug.LogWarning("[BondTypePanelManager] FileIOReader.Instance == null");
                return;
            }

            if (moleculeIndex < 0 || moleculeIndex >= FileIOReader.Instance.MoleculeDatas.Length)
            {
                Debug.LogWarning($"[BondTypePanelManager] 無效 moleculeIndex = {moleculeIndex}");
                return;
            }

            MoleculeData molecule = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            if (molecule == null)
            {
                Debug.LogWarning($"[BondTypePanelManager] moleculeData[{moleculeIndex}] == null");
                return;
            }

            // 1. 改資料
            if (newBondType <= 0f)
            {
                // 0 代表移除這根鍵
                molecule.RemoveBondType(atomA, atomB, false);
            }
            else
            {
                // Negative values take the removal branch above, the same as zero.
                molecule.SetBondType(atomA, atomB, newBondType, false);
            }

            // 2. 改畫面
            RebuildSingleBondVisual(moleculeIndex, atomA, atomB, newBondType);

            // 3. 改 panel list
            UpdateBondInfoListValue(moleculeIndex, atomA, atomB, newBondType);

            // The reload makes an added or removed entry appear and keeps the scroll position
            // through ReloadAndRestoreScroll.
            if (moleculeIndex == 0)
                SafeReloadOrMark(_bondRecyclableScrollRect_1, ref _pendingReloadBond1);
            else
                SafeReloadOrMark(_bondRecyclableScrollRect_2, ref _pendingReloadBond2);
        }

        /// <summary>
        /// Finds the first entry whose unordered pair matches. A value of zero or less removes that
        /// entry; any other value overwrites its type. RemoveAt is followed at once by a return, so
        /// the loop index is never used after the removal.
        /// </summary>
        void UpdateBondInfoListValue(int moleculeIndex, int atomA, int atomB, float newBondType)
        {
            List<BondTypeInfo> targetList =
                (moleculeIndex == 0) ? _bondInfoList_1 : _bondInfoList_2;

            int pairA = Mathf.Min(atomA, atomB);
            int pairB = Mathf.Max(atomA, atomB);

            for (int i = 0; i < targetList.Count; i++)
            {
                int cellA = Mathf.Min(targetList[i].atomA, targetList[i].atomB);
                int cellB = Mathf.Max(targetList[i].atomA, targetList[i].atomB);

                if (cellA == pairA && cellB == pairB)
                {
                    if (newBondType <= 0f)
                    {
                        targetList.RemoveAt(i);
                        return;
                    }

                    targetList[i].bondType = newBondType;
                    return;
                }
            }

            // 如果原本不存在，避免 0，只在新值 > 0 時新增
            if (newBondType > 0f)
            {
                // A pair that was not listed is added in normalized order: (7, 3) with type 2
                // becomes atomA 3, atomB 7. The list is then re-sorted to keep the order
                // RebuildFromMolecule produces. A matched existing entry keeps its stored order
                // and its selection state.
                targetList.Add(new BondTypeInfo
                {
                    atomA = pairA,
                    atomB = pairB,
                    atomAName = GetAtomElementName(moleculeIndex, pairA),
                    atomBName = GetAtomElementName(moleculeIndex, pairB),
                    bondType = newBondType,
                    isSelected = false
                });

                targetList.Sort((x, y) =>
                {
                    int c1 = x.atomA.CompareTo(y.atomA);
                    if (c1 != 0) return c1;
                    return x.atomB.CompareTo(y.atomB);
                });
            }
        }
    }
}
